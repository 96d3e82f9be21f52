/*
 * Checks whether a DSM web service address is already configured by another active tenant. It
 * lists tenants through the central configuration service and skips the configuration database and
 * the current tenant. It then opens a connection to each remaining tenant and compares every
 * stored address with the candidate through IsTheSameUrl, stopping at the first match.
 */
using System;
using System.Linq;

using CentralConfig.Contract;
using DataLayer;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.ServiceAPI.DSM
{
    public partial class DSMConfigController
    {
        // Needs the DSM configuration of every other tenant, which only the central configuration server can list.
        private static bool IsUrlUsedByOtherTenants(string webServiceAddress, ISessionContext sessionContext, out string urlUsedByOtherTenant) {
            // The out value stays null unless a match is found, and a blank candidate returns
            // false without contacting any tenant.
            urlUsedByOtherTenant = null;
            if (string.IsNullOrWhiteSpace(webServiceAddress))
                return false;

            var tenantId = sessionContext.ApplicationID();
            // The current tenant is excluded by comparing each tenant URL with the session's
            // application id, ignoring case.
            var otherTenants = ServiceFactory.GetService<IConfigServiceAPI>().GetActiveTenants()
                .Where(t => !t.IsConfigDB && !string.Equals(t.TenantUrl, tenantId, StringComparison.OrdinalIgnoreCase));
            foreach (var tenant in otherTenants) {
                using (Connection conn = new Connection(tenant.TenantUrl)) {
                    // Tenants whose schema lacks the config table are skipped.
                    if (!SchemaQuery.TableExists(conn, DSMConfigTableRef.TrimEnd('#')))
                        continue;
                    var q = new Query { Connection = conn };
                    q.AddTable(new QuerySyntax.Table(DSMConfigTableRef.TrimEnd('#'), "t"));
                    q.AddFields("t.DSMWebServiceAddress");
                    foreach (Record r in q) {
                        string url = r.tf["t.DSMWebServiceAddress"].GetString();
                        // Empty stored addresses are skipped, and on a match the URL of the tenant
                        // holding it is reported back.
                        if (!string.IsNullOrEmpty(url) && IsTheSameUrl(url, webServiceAddress)) {
                            urlUsedByOtherTenant = tenant.TenantUrl;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
