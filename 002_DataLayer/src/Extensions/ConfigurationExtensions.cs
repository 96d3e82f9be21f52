using SaaS.Shared.Configuration;
using System;

namespace DataLayer.Extensions
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Gets the configuration value.
        /// Gets the environment value from env variable called ISM_{ConfigName}, or from variable called {ConfigName}, i.e PrivateKeyWithPassPhrase
        /// if it does not exists then it will get value from the related configuration file.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="configName">Name of the configuration.</param>
        /// <returns></returns>
        public static string GetConfigurationValue(this IConfigurationProvider configuration, string configName)
        {
            var envConfigValue = Environment.GetEnvironmentVariable("ISM_" + configName);
            if (envConfigValue == null)
            {
                envConfigValue = Environment.GetEnvironmentVariable(configName);
            }
            if(envConfigValue == null)
            {
                envConfigValue = configuration.GetValue(configName);
            }           
            return envConfigValue;
        }
    }
}
