/*
 * Typed view of the SelfRegistrationCredentials configuration section, which GetAPIKey reads
 * through WebConfigurationManager to find a tenant's API key. Every property is optional, and
 * Tenants holds one TenantElement per tenant, looked up by TenantId.
 */
using System.Configuration;

namespace SaaS.WebUI.Services;

public class SelfRegistrationCredentials : ConfigurationSection
{
    private const string DefaultInternalUsernamePropName = "DefaultInternalUsername";
    private const string DefaultInternalPasswordPropName = "DefaultInternalPassword";
    private const string TenantsSectionPropName = "Tenants";

    [ConfigurationProperty(DefaultInternalUsernamePropName, IsRequired = false)]
    public string DefaultInternalUsername
    {
        get { return (string)this[DefaultInternalUsernamePropName]; }
        set { this[DefaultInternalUsernamePropName] = value; }
    }

    [ConfigurationProperty(DefaultInternalPasswordPropName, IsRequired = false)]
    public string DefaultInternalPassword
    {
        get { return (string)this[DefaultInternalPasswordPropName]; }
        set { this[DefaultInternalPasswordPropName] = value; }
    }

    /// <summary>
    /// Tenants has no setter; its entries come from the configuration file.
    /// </summary>
    [ConfigurationProperty(TenantsSectionPropName, IsRequired = false)]
    public SelfRegistrationCredentialsElementCollection Tenants
    {
        get { return (SelfRegistrationCredentialsElementCollection)this[TenantsSectionPropName]; }
    }
}
