/*
 * Maps this revision's sort direction onto the MetaDataDefinition one. Only Descending stays
 * Descending; any other value, including an undefined one, becomes Ascending.
 */
namespace MetaDataDefinition.Revisions.R1.QuerySyntax
{
	public static class QuerySyntaxUtility
	{
		public static MetaDataDefinition.OrderByDirection ToOrderByDirection(this OrderByDirection direction)
		{
			return direction == OrderByDirection.Descending ? MetaDataDefinition.OrderByDirection.Descending : MetaDataDefinition.OrderByDirection.Ascending;
		}
	}
}
