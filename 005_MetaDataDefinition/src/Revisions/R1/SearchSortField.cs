/*
 * A sort on one field, given by name, with its order direction.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SearchSortField : ISearchSortField
	{
		public string Field { get; set; }
		public OrderByDirection Direction { get; set; }
	}
}
