/*
 * Reads values from the application's appSettings section; a null or empty key returns null
 * without any lookup.
 */
using System.Configuration;

namespace ServiceManager.Service.Common.Configuration
{
    public class AppSettingsConfiguration : IConfiguration
    {
        public string GetValue(string key)
        {
            return string.IsNullOrEmpty(key) ? null : ConfigurationManager.AppSettings[key];
        }
    }
}
