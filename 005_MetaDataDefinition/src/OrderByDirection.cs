/*
 * Sort directions with several spellings, each a separate member with its own value; ASC is 0 and
 * the default.
 */
namespace MetaDataDefinition
{
	public enum OrderByDirection
	{
		ASC,
		Asc,
		Ascending,
		Desc,
		Descending,
		None,
		OrderByDesc,
		desc
	}
}
