using System;

using DataLayer;

namespace SaaS.WebUI.ServiceAPI.DSM
{
    public partial class DSMConfigController
    {
        // Needs the DSM configuration of every other tenant, which only the central configuration server can list.
        private static bool IsUrlUsedByOtherTenants(string webServiceAddress, ISessionContext sessionContext, out string urlUsedByOtherTenant) {
            throw new NotImplementedException();
        }
    }
}
