/*
 * Checks whether a keys table holds a row whose Name equals the given name. A null or empty name
 * returns false without querying.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class BusinessObjectValidator
	{
		private static bool KeyExists(string keysTable, string keyName, IConnection conn)
		{
			if (string.IsNullOrEmpty(keyName))
			{
				return false;
			}
			var query = new Query { Connection = conn };
			query.AddTable(keysTable);
			query.AddFields("Name");
			query.AddWhere(r => r.tf["Name"] == keyName);
			return query.Select(r => r.tf["Name"].FetchString()).Any();
		}
	}
}
