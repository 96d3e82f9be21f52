/*
 * A settable ICacheConfiguration for per-item inserts. It starts with the default expiration and
 * without sliding.
 */
using System;
using HEAT.Cache.Configuration;

namespace HEAT.Cache.InMemory.Configuration
{
    public class InMemoryCacheConfiguration : ICacheConfiguration
    {
        public InMemoryCacheConfiguration()
        {
            Expiration = DefaultCacheConfiguration.DefaultExpiration;
        }

        public TimeSpan Expiration { get; set; }

        public bool SlidingExpiration { get; set; }
    }
}
