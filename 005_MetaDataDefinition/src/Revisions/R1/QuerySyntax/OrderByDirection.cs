/*
 * Sort direction used by this revision's query syntax.
 */
namespace MetaDataDefinition.Revisions.R1.QuerySyntax
{
	public enum OrderByDirection
	{
		Ascending,
		Descending
	}
}
