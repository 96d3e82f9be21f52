/*
 * Returns the given table name unchanged, with no lookup or mapping.
 */
namespace DataLayer.Security.SaaS
{
	public static class T
	{
		public static string _(string tableName)
		{
			return tableName;
		}
	}
}
