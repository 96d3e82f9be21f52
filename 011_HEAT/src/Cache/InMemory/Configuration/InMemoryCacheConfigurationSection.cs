/*
 * Reads the in-memory cache settings from a configuration section. These are an optional provider
 * type name, a default item expiration, and the MemoryCache limits and polling interval. Each
 * property reads or writes the attribute of the same name through the section's indexer.
 * HeatCacheBuilder turns the values into cache settings.
 */
using System;
using System.Configuration;

namespace HEAT.Cache.InMemory.Configuration
{
    public class InMemoryCacheConfigurationSection : ConfigurationSection
    {
        private const string ConfigurationProviderProperty = "configurationProvider";
        private const string DefaultExpirationProperty = "defaultExpiration";
        private const string MemoryLimitProperty = "cacheMemoryLimitMegabytes";
        private const string PhysicalMemoryLimitProperty = "physicalMemoryLimitPercentage";
        private const string PollingIntervalProperty = "pollingInterval";

        /// <summary>
        /// The name is loaded with Type.GetType, so a type outside the calling assembly needs an
        /// assembly-qualified name.
        /// </summary>
        [ConfigurationProperty(ConfigurationProviderProperty, IsRequired = false)]
        public string ConfigurationProvider
        {
            get { return (string)this[ConfigurationProviderProperty]; }
            set { this[ConfigurationProviderProperty] = value; }
        }

        [ConfigurationProperty(DefaultExpirationProperty, IsRequired = false, DefaultValue = "00:20:00")]
        public TimeSpan DefaultExpiration
        {
            get { return (TimeSpan)this[DefaultExpirationProperty]; }
            set { this[DefaultExpirationProperty] = value; }
        }

        /// <summary>
        /// Zero, the default, means no limit is passed on and MemoryCache picks its own.
        /// </summary>
        [ConfigurationProperty(MemoryLimitProperty, IsRequired = false, DefaultValue = 0)]
        public int CacheMemoryLimitMegabytes
        {
            get { return (int)this[MemoryLimitProperty]; }
            set { this[MemoryLimitProperty] = value; }
        }

        [ConfigurationProperty(PhysicalMemoryLimitProperty, IsRequired = false, DefaultValue = 0)]
        public int PhysicalMemoryLimitPercentage
        {
            get { return (int)this[PhysicalMemoryLimitProperty]; }
            set { this[PhysicalMemoryLimitProperty] = value; }
        }

        /// <summary>
        /// Written as hh:mm:ss. The default polls every two minutes.
        /// </summary>
        [ConfigurationProperty(PollingIntervalProperty, IsRequired = false, DefaultValue = "00:02:00")]
        public TimeSpan PollingInterval
        {
            get { return (TimeSpan)this[PollingIntervalProperty]; }
            set { this[PollingIntervalProperty] = value; }
        }
    }
}
