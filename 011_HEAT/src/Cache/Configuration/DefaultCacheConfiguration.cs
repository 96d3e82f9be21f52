/*
 * Cache settings holding an expiration span and a sliding flag. The parameterless constructor
 * gives a 20-minute, non-sliding expiration.
 */
using System;

namespace HEAT.Cache.Configuration
{
    public class DefaultCacheConfiguration : ICacheConfiguration
    {
        /// <summary>
        /// TimeSpan is a value type, so changing Expiration on one instance does not alter this
        /// shared default.
        /// </summary>
        public static readonly TimeSpan DefaultExpiration = TimeSpan.FromMinutes(20);

        public DefaultCacheConfiguration()
            : this(DefaultExpiration, false)
        {
        }

        public DefaultCacheConfiguration(TimeSpan expiration, bool slidingExpiration)
        {
            Expiration = expiration;
            SlidingExpiration = slidingExpiration;
        }

        public TimeSpan Expiration { get; set; }

        public bool SlidingExpiration { get; set; }
    }
}
