/*
 * Hands out one shared, lazily created provider that reads a named setting from appSettings first
 * and falls back to the connection string of the same name.
 */
using System;
using System.Configuration;

namespace SaaS.Shared.Configuration
{
    public static class ConfigurationFactory
    {
        private static readonly Lazy<IConfigurationProvider> Provider = new Lazy<IConfigurationProvider>(() => new AppSettingsConfigurationProvider());

        public static IConfigurationProvider GetConfiguration()
        {
            return Provider.Value;
        }

        private sealed class AppSettingsConfigurationProvider : IConfigurationProvider
        {
            public string GetValue(string name)
            {
                // An empty appSettings value is not null, so it wins over the connection string;
                // null comes back when neither exists.
                return ConfigurationManager.AppSettings[name] ?? ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
            }
        }
    }
}
