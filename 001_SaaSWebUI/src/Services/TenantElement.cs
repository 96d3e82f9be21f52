/*
 * One tenant entry in the SelfRegistrationCredentials section. Both attributes are required, and
 * TenantId is the key the collection indexes by.
 */
using System.Configuration;

namespace SaaS.WebUI.Services;

public class TenantElement : ConfigurationElement
{
    [ConfigurationProperty("TenantId", IsRequired = true)]
    public string TenantId
    {
        get
        {
            return (string)this["TenantId"];
        }
        set
        {
            this["TenantId"] = value;
        }
    }

    /// <summary>
    /// GetAPIKey treats an empty value here as no key.
    /// </summary>
    [ConfigurationProperty("APIKey", IsRequired = true)]
    public string APIKey
    {
        get
        {
            return (string)this["APIKey"];
        }
        set
        {
            this["APIKey"] = value;
        }
    }
}
