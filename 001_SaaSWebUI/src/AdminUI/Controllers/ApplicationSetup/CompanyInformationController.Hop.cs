/*
 * Checks whether an hours-of-operation definition exists, by record id or by name. Each check
 * selects matching RecId values, and Any stops at the first one.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	internal static partial class CompanyInformationController
	{
		private const string HopTable = "Frs_def_hours_of_operation";

		private static bool HopExistsById(string id, IConnection conn)
		{
			var query = new Query { Connection = conn };
			query.AddTables(HopTable);
			query.AddFields("RecId");
			query.AddWhere(r => r.tf["RecId"] == id);
			return query.Select(r => r.tf["RecId"].FetchString()).Any();
		}

		private static bool HopExists(string name, IConnection conn)
		{
			var query = new Query { Connection = conn };
			query.AddTables(HopTable);
			query.AddFields("RecId");
			query.AddWhere(r => r.tf["Name"] == name);
			return query.Select(r => r.tf["RecId"].FetchString()).Any();
		}
	}
}
