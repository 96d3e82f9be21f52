using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.Dashboard
{
    public static partial class UniversalWorkListController
    {
        public static UwlAuthenticationResult GetTenantsDictionary(ISessionContext sessionContext, string currentTenantUrl, List<Dictionary<string, string>> configList)
        {
            var result = new UwlAuthenticationResult();
            if (configList == null)
            {
                return result;
            }

            foreach (var config in configList)
            {
                string url;
                if (config == null || (!config.TryGetValue("TenantUrl", out url) && !config.TryGetValue("Url", out url)) || string.IsNullOrEmpty(url))
                {
                    continue;
                }

                if (result.Success.ContainsKey(url) || result.Failure.ContainsKey(url))
                {
                    continue;
                }

                var tenant = GetActiveTenantByUrl(url);
                if (tenant == null)
                {
                    result.Failure[url] = S._S("Tenant '{0}' was not found.", url);
                    continue;
                }

                result.Success[url] = AuthenticateTenant(sessionContext, tenant.RecId, config);
            }

            return result;
        }

        private static SessionKey AuthenticateTenant(ISessionContext sessionContext, string tenantId, Dictionary<string, string> config)
        {
            throw new NotImplementedException();
        }
    }
}
