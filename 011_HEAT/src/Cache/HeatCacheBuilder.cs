/*
 * Builds an InMemoryCache from the configuration section. Nonzero memory limits and the polling
 * interval become MemoryCache settings, and the section's default expiration becomes the cache's
 * default. An optional provider type named in the section supplies the notification strategy.
 * Without a section, the settings stay empty and the built-in default expiration applies.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;
using HEAT.Cache.InMemory;
using HEAT.Cache.InMemory.Configuration;

namespace HEAT.Cache
{
    public class HeatCacheBuilder
    {
        public ICache CreateCache(InMemoryCacheConfigurationSection section)
        {
            IInMemoryCacheConfigurationProvider provider = null;
            if (!string.IsNullOrEmpty(section?.ConfigurationProvider))
            {
                // The type name must resolve, or this throws. The type needs a public
                // parameterless constructor, and a type that doesn't implement the provider
                // interface fails the cast.
                var providerType = Type.GetType(section.ConfigurationProvider, true);
                provider = (IInMemoryCacheConfigurationProvider)Activator.CreateInstance(providerType);
            }

            return CreateCache(section, provider);
        }

        public ICache CreateCache(InMemoryCacheConfigurationSection section, IInMemoryCacheConfigurationProvider provider)
        {
            var settings = new NameValueCollection();
            var expiration = DefaultCacheConfiguration.DefaultExpiration;
            if (section != null)
            {
                // A zero limit is left out, so MemoryCache keeps its own default.
                if (section.CacheMemoryLimitMegabytes > 0)
                {
                    settings["CacheMemoryLimitMegabytes"] = section.CacheMemoryLimitMegabytes.ToString(CultureInfo.InvariantCulture);
                }
                if (section.PhysicalMemoryLimitPercentage > 0)
                {
                    settings["PhysicalMemoryLimitPercentage"] = section.PhysicalMemoryLimitPercentage.ToString(CultureInfo.InvariantCulture);
                }
                settings["PollingInterval"] = section.PollingInterval.ToString();
                expiration = section.DefaultExpiration;
            }

            return new InMemoryCache(settings, provider?.GetConfiguration(), expiration);
        }
    }
}
