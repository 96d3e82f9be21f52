/*
 * An ICacheConfiguration built from a span or an end time. It starts with the default expiration
 * and no sliding.
 */
using System;
using HEAT.Cache.Configuration;

namespace HEAT.Cache
{
    public class HeatCacheExpirationSetting : ICacheConfiguration
    {
        public HeatCacheExpirationSetting()
        {
            Expiration = DefaultCacheConfiguration.DefaultExpiration;
        }

        public TimeSpan Expiration { get; set; }

        public bool SlidingExpiration { get; set; }

        public static HeatCacheExpirationSetting FromTimeSpan(TimeSpan expiration)
        {
            return new HeatCacheExpirationSetting { Expiration = expiration };
        }

        public static HeatCacheExpirationSetting FromDate(DateTime expirationUtc)
        {
            // DateTime.MaxValue means never. TimeSpan.MaxValue makes InMemoryCache use infinite
            // expiration and RedisCache store the item without a TTL.
            if (expirationUtc == DateTime.MaxValue)
            {
                return new HeatCacheExpirationSetting { Expiration = TimeSpan.MaxValue };
            }

            // Past end times clamp to zero, and an end one hour ahead gives one hour.
            var expiration = expirationUtc.ToUniversalTime() - DateTime.UtcNow;
            return new HeatCacheExpirationSetting { Expiration = expiration < TimeSpan.Zero ? TimeSpan.Zero : expiration };
        }
    }
}
