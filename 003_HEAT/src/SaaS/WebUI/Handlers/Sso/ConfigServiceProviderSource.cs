/*
 * Reads a tenant's SSO provider properties from the central configuration service and converts the
 * string answers into the types the record classes declare. ProviderRecordMapping then copies the
 * converted values onto a record.
 */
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
                // the service answers strings: the certificate comes in base 64, flags as True/False
                var members = new Dictionary<string, System.Type>();
                // Member types from every registered record class are merged by name; a name
                // declared by more than one class takes the type seen last.
                foreach (var descriptor in ProviderRecord.GetRecordAccessors())
                {
                    foreach (var member in descriptor.Members)
                    {
                        members[member.Key] = member.Value;
                    }
                }
                foreach (var pair in keyValues)
                {
                    System.Type type;
                    members.TryGetValue(pair.Key, out type);
                    // Keys that match no member stay strings. An empty base64 value becomes null,
                    // and bool.Parse accepts true or false in any letter case and throws on
                    // anything else.
                    if (type == typeof(byte[]))
                    {
                        result.Add(pair.Key, string.IsNullOrEmpty(pair.Value) ? null : System.Convert.FromBase64String(pair.Value));
                    }
                    else if (type == typeof(bool))
                    {
                        result.Add(pair.Key, bool.Parse(pair.Value));
                    }
                    else
                    {
                        result.Add(pair.Key, pair.Value);
                    }
                }
            }

            // A missing service or a null answer gives an empty dictionary, on which the later
            // ProviderType lookup in ProviderRecordMapping throws.
            return result;
        }

        public string TenantId => tenantId;
    }
}
