/*
 * Implements IConfigurationManager by passing each property straight through to the static
 * ConfigurationManager collections, so every read sees the live configuration.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace SaaS.Shared.Configuration
{
    public class StaticConfigurationManagerWrapper : IConfigurationManager
    {
        public NameValueCollection AppSettings => ConfigurationManager.AppSettings;

        public ConnectionStringSettingsCollection ConnectionStrings => ConfigurationManager.ConnectionStrings;
    }
}
