/*
 * Resolves to whatever cache HeatCacheController currently holds.
 */
using HEAT.Cache.Contract;

namespace HEAT.Cache
{
    public class HeatCacheResolver : ICacheResolver
    {
        public ICache Resolve()
        {
            return HeatCacheController.Cache;
        }
    }
}
