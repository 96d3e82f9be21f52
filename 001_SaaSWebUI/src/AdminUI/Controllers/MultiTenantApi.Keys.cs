/*
 * Looks up the key stored for a tenant URL in the slave tenants table and returns the first
 * non-empty one, or null when no row matches. The connection is opened and disposed within the one
 * call.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class MultiTenantApi
    {
        private const string SlaveTenantsTableRef = "BRADALIN_SlaveTenants#";
        private const string SlaveTenantKeyField = "APIKey";

        private static string GetSlaveTenantKey(ISessionContext context, string tenantUrl)
        {
            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                var tenants = query.AddTable(SlaveTenantsTableRef);
                query.AddFields(tenants.TableKey, "TenantUrl", SlaveTenantKeyField);
                query.AddWhere(r => r.of[tenants, "TenantUrl"] == tenantUrl);
                // Rows with a null or empty key are skipped, so a blank row for the same URL does
                // not hide a later row that has a key.
                return query
                    .Select(r => r.of[tenants, SlaveTenantKeyField].FetchString())
                    .FirstOrDefault(k => !String.IsNullOrEmpty(k));
            }
        }
    }
}
