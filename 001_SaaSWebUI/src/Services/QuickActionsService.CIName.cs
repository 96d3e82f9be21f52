/*
 * Reads the Name of the CI record with the given primary key, on a connection opened and disposed
 * here. Returns the first row's value, or null when no record matches.
 */
using DataLayer;

namespace SaaS.WebUI.Services
{
	public partial class QuickActionsService
	{
		private const string CITableRef = "CI#";

		private static string GetCIName(ISessionContext context, string ciRecId)
		{
			var query = new ObjectQuery(context);
			ObjectTable table = query.AddTable(CITableRef);
			query.AddField(table.TableKey, "Name");
			query.AddWhere(r => r.of[table, table.Table.PrimaryKeyFieldRef] == (DataValue)ciRecId);
			using (query.Connection = new Connection(context))
			{
				foreach (Record r in query)
				{
					return r.of[table, "Name"].GetString();
				}
			}
			return null;
		}
	}
}
