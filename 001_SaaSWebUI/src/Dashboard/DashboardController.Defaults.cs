using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardController
    {
        private const string DashboardDefinitionTable = "Frs_def_dashboards";

        public static string GetDashboardId(string name, string ownerId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(DashboardDefinitionTable);
                query.AddFields("Id", "Name", "OwnerId");
                query.AddWhere(r => r.tf["Name"] == name);
                return query
                    .Where(r => string.Equals(r.tf["OwnerId"].FetchString() ?? string.Empty, ownerId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.tf["Id"].GetString())
                    .FirstOrDefault();
            }
        }

        public static void UpdateRoleDefaults(string dashboardId, string roleDefault, IConnection connection)
        {
            if (string.IsNullOrEmpty(roleDefault))
            {
                return;
            }

            throw new NotImplementedException();
        }
    }
}
