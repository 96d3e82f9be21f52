using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso;
using System.Collections.Generic;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Handlers.Sso
{
    public class ConfigServiceProviderSource : ISsoProviderSource
    {
        private string tenantId;

        public ConfigServiceProviderSource(string tenantId)
        {
            this.tenantId = tenantId;
        }

        public IDictionary<string, object> GetSsoProviderProps(string providerName)
        {
            var service = ServiceFactory.GetService<IConfigServiceAPI>();
            var result = new Dictionary<string, object>();

            var keyValues = service?.GetAuthenticationProviderInfo(providerName, tenantId);
            if (keyValues != null)
            {
                foreach (var pair in keyValues)
                {
                    result.Add(pair.Key, pair.Value);
                }
            }

            return result;
        }

        public string TenantId => tenantId;
    }
}
