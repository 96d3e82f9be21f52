/*
 * Looks up dashboard ids by name and owner, and keeps role defaults consistent across dashboards.
 * When roles become the default of one dashboard, they are first removed from every other
 * dashboard's RoleDefault list and then written to the target. The caller supplies the connection
 * for the role update, so it runs on the same connection as the caller's other writes.
 */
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
                // The name is filtered in the query, while the owner is compared in memory. A null
                // owner on either side counts as empty, so ownerId null matches only ownerless
                // dashboards. Without an order, the first of several matches is returned; null is
                // returned when nothing matches.
                query.AddWhere(r => r.tf["Name"] == name);
                return query
                    .Where(r => string.Equals(r.tf["OwnerId"].FetchString() ?? string.Empty, ownerId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.tf["Id"].GetString())
                    .FirstOrDefault();
            }
        }

        public static void UpdateRoleDefaults(string dashboardId, string roleDefault, IConnection connection)
        {
            // An empty roleDefault leaves every dashboard's RoleDefault untouched here.
            if (string.IsNullOrEmpty(roleDefault))
            {
                return;
            }

            // A role has one default dashboard: the roles named here leave the other dashboards' defaults.
            var roles = GetIdList(roleDefault);
            var query = new Query { Connection = connection };
            query.AddTable(DashboardDefinitionTable);
            query.AddFields("Id", "RoleDefault");
            // Every dashboard row is read and then filtered in memory for those sharing at least
            // one of the roles, ignoring case.
            var others = query
                .Select(r => new { Id = r.tf["Id"].GetString(), Roles = GetIdList(r.tf["RoleDefault"].FetchString()) })
                .Where(d => !string.Equals(d.Id, dashboardId, StringComparison.OrdinalIgnoreCase) && d.Roles.Any(role => roles.Contains(role, StringComparer.OrdinalIgnoreCase)))
                .ToList();

            foreach (var other in others)
            {
                string otherId = other.Id;
                // If another dashboard has "A,B" and the new roles are "b", then "A" is kept. When
                // no roles remain, the column is set to null.
                var kept = other.Roles.Where(role => !roles.Contains(role, StringComparer.OrdinalIgnoreCase)).ToList();
                using (var update = new Update(DashboardDefinitionTable) { Connection = connection })
                {
                    update.SetValue("RoleDefault", kept.Count == 0 ? null : string.Join(",", kept));
                    update.AddWhere(r => r.tf["Id"] == otherId);
                    update.Execute();
                }
            }

            using (var update = new Update(DashboardDefinitionTable) { Connection = connection })
            {
                // The target gets the parsed list, so an input of "a; b" is stored as "a,b".
                update.SetValue("RoleDefault", string.Join(",", roles));
                update.AddWhere(r => r.tf["Id"] == dashboardId);
                update.Execute();
            }
        }
    }
}
