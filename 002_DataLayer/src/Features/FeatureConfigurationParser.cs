/*
 * Turns a semicolon-separated string into a FeatureConfiguration. Each item is split at its first
 * '=', and keys are trimmed and lower-cased. The keys "provider" and "prefix" fill their own
 * fields, and all other keys go into Parameters. A first item without '=' is taken as the provider
 * name, and a later one becomes a key with an empty value.
 */
using System;

namespace DataLayer.Features
{
    public class FeatureConfigurationParser
    {
        private static char[] configSep = { ';' };
        private static char[] configEqual = { '=' };

        private static string providerKeyword = "provider";
        private static string prefixKeyword = "prefix";

        public FeatureConfiguration Parse(string connectionString)
        {
            FeatureConfiguration configuration = new FeatureConfiguration();

            // A null or blank string yields the defaults: provider "CentralConfig", an empty
            // prefix and no parameters.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return configuration;
            }

            // For example, "GlobalConstants;prefix=Beta_;verbose" gives provider
            // "GlobalConstants", prefix "Beta_" and Parameters["verbose"] = "".
            string[] configItems = connectionString.Split(configSep);

            for (int i = 0; i < configItems.Length; i++)
            {
                (string key, string value) = ParseConfigurationItem(configItems[i], i);

                StoreResult(configuration, key, value);
            }

            return configuration;
        }

        private static (String Key, String Value) ParseConfigurationItem(string configItem, int i)
        {
            // The limit of 2 keeps any later '=' inside the value, so "a=b=c" yields key "a" with
            // value "b=c".
            string[] parsedConfigItem = configItem.Split(configEqual, 2);
            if (parsedConfigItem.Length == 1)
            {
                // No '=' sign given.
                if (i == 0)
                {
                    // First item is assumed to be the provider type.
                    if (!string.IsNullOrWhiteSpace(parsedConfigItem[0]))
                    {
                        return (providerKeyword, parsedConfigItem[0]);
                    }
                }
                else
                {
                    // Assume boolean parameter
                    return (parsedConfigItem[0].Trim().ToLower(), "");
                }
            }
            else
            {
                return (parsedConfigItem[0].Trim().ToLower(), parsedConfigItem[1].Trim());
            }

            // Reached only when the first item is blank. StoreResult skips the null key.
            return (null, null);
        }

        private static void StoreResult(FeatureConfiguration config, String key, String value)
        {
            // Empty items, such as the one after a trailing ';', give a blank key and are dropped
            // here.
            if (!string.IsNullOrWhiteSpace(key))
            {
                if (key == providerKeyword)
                {
                    config.ProviderName = value;
                }
                else if (key == prefixKeyword)
                {
                    config.FeaturePrefix = value;
                }
                else
                {
                    // The indexer lets a repeated key keep its last value.
                    config.Parameters[key] = value;
                }
            }
        }

    }
}
