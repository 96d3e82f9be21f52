/*
 * Keys each tenant entry by its TenantId, so Tenants[tenantId] finds the entry by that value.
 */
using System.Configuration;
using HEAT.WebUI.Cache;

namespace SaaS.WebUI.Services;

public class SelfRegistrationCredentialsElementCollection : ConfigurationElementCollection<string, TenantElement>
{
    protected override string GetElementKey(TenantElement element)
    {
        return element.TenantId;
    }
}
