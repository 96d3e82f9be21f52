/*
 * A sort entry: display field, direction and a default flag.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface ISortField
	{
		IDisplayField Field { get; }
		OrderByDirection Direction { get; }
		bool Default { get; }
	}
}
