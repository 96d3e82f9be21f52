/*
 * A narrow read-and-insert surface with the same signatures as ICache.
 */
using HEAT.Cache.Configuration;

namespace HEAT.Cache
{
    public interface IHeatCacheExtension
    {
        bool TryGetValue<T>(string key, out T value);

        void Insert<T>(string key, T value, ICacheConfiguration configuration = null);
    }
}
