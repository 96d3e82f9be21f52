/*
 * Caches feature flag lookups per tenant for one day, and asks the feature service only when the
 * cache has no entry for the key.
 */
using System.Linq;
using DataLayer.Features;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using System;

namespace DataLayer.MetaData.SaveAndAction
{
    public static class FeatureFlagCacheHelper
    {
        private static readonly int CacheExpirationDays = 1;
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration
        {
            Expiration = TimeSpan.FromDays(CacheExpirationDays)
        };
        
        public static FeatureFlag GetFeatureFlagFromCache(string tenantId, string featureFlagName, ISessionContext sessionContext){

            FeatureFlag featureFlag;
            // The key joins tenant and flag name, so the same flag is cached separately for each
            // tenant.
            var key = tenantId + "_" + featureFlagName;
            if (!HeatCacheController.Cache.TryGetValue(key, out featureFlag))
            {
                // After this fetch, later calls within the expiration day read the cached value
                // instead of calling the service.
                featureFlag = GetFeatureFlagFromConfingService(tenantId, featureFlagName, sessionContext);
                HeatCacheController.Cache.Insert(key, featureFlag, _cacheConfig);
            }

            return featureFlag;
        }

        private static FeatureFlag GetFeatureFlagFromConfingService(string tenantId,
            string featureFlagName,
            ISessionContext sessionContext)
        {
            // Loads every feature from the session's service and returns the first whose Key
            // equals the name, or null if none matches. tenantId is not used here.
            return
                FeatureFactory.Instance.NewService(sessionContext)
                    .AllFeatures()
                    .Where(flag => flag.Key == featureFlagName)
                    .FirstOrDefault();
        }
    }
}
