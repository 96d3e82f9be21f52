/*
 * Adapts the HEAT cache to the ITokenCache contract so tokens are stored as strings that expire
 * when their validity ends.
 */
using System;
using HEAT.Cache;
using HEAT.Cache.Contract;
using HEAT.Cache.Configuration;
using System.Linq.Expressions;
using Uno.Authentication.Token;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens;

namespace Heat.Owin
{
    public class HeatTokenCache : ITokenCache
    {
        /// <summary>
        /// HeatTokenCache instance
        /// </summary>
        public static readonly ITokenCache Instance = new HeatTokenCache(() => HEAT.Cache.HeatCacheController.Cache);

        /// <summary>
        /// Called on every operation; for Instance this reads HeatCacheController.Cache anew each
        /// time instead of keeping the cache seen at construction.
        /// </summary>
        private Func<ICache> cacheAccessor;

        private HeatTokenCache(Func<ICache> cacheAccessor)
        {
            this.cacheAccessor = cacheAccessor;
        }

        public HeatTokenCache(ICache cache) : this(() => cache)
        {

        }

        public bool TryGetValue(string key, out string value)
        {
            return cacheAccessor().TryGetValue(key, out value);
        }

        public void SetValue(string key, string value, DateTime validTo)
        {
            // Expiration is the time left until validTo measured from UtcNow; e.g. validTo ten
            // minutes ahead gives a ten-minute expiration.
            var validity = validTo.Subtract(DateTime.UtcNow);
            var cacheExpiration = new HeatCacheExpirationSetting { Expiration = validity };
            cacheAccessor().Insert(key, value, cacheExpiration);
        }

        /// <summary>
        /// Remove a key from the cache if exists
        /// </summary>
        /// <param name="key"></param>
        public void Remove(string key)
        {
            cacheAccessor().Delete(key);
        }

    }
}
