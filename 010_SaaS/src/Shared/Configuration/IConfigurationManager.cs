/*
 * Exposes the appSettings and connection-string collections through an interface, so callers need
 * not depend on the static ConfigurationManager.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace SaaS.Shared.Configuration
{
    public interface IConfigurationManager
    {
        NameValueCollection AppSettings { get; }

        ConnectionStringSettingsCollection ConnectionStrings { get; }
    }
}
