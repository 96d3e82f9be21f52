/*
 * A search sort: a field name string and its direction.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface ISearchSortField
	{
		string Field { get; }
		OrderByDirection Direction { get; }
	}
}
