/*
 * Gives the tenant ID and, for each provider name, a property dictionary.
 */
using System.Collections.Generic;

namespace HEAT.Legacy.Authentication.Sso
{
    public interface ISsoProviderSource
    {
        IDictionary<string, object> GetSsoProviderProps(string providerName);
        string TenantId { get; }
    }
}
