/*
 * Instance wrapper over the shared HeatCacheController cache. Inserts without a configuration use
 * DefaultCacheConfiguration, a non-sliding 20-minute expiration.
 */
using HEAT.Cache.Configuration;

namespace HEAT.Cache
{
    public class CacheHelper : IHeatCacheExtension
    {
        public bool TryGetValue<T>(string key, out T value)
        {
            return HeatCacheController.Cache.TryGetValue(key, out value);
        }

        public void Insert<T>(string key, T value, ICacheConfiguration configuration = null)
        {
            HeatCacheController.Cache.Insert(key, value, configuration ?? new DefaultCacheConfiguration());
        }
    }
}
