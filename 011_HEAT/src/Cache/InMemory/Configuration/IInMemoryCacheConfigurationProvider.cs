/*
 * Supplies the notification strategy that HeatCacheBuilder hands to InMemoryCache.
 */
using HEAT.Cache.Contract;

namespace HEAT.Cache.InMemory.Configuration
{
    public interface IInMemoryCacheConfigurationProvider
    {
        ICacheNotificationStrategy GetConfiguration();
    }
}
