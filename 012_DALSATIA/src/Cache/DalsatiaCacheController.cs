/*
 * Forwards each read of Cache to the HEAT cache controller's current instance.
 */
using HEAT.Cache;
using HEAT.Cache.Contract;

namespace DALSATIA.Cache
{
    public static class DalsatiaCacheController
    {
        public static ICache Cache => HeatCacheController.Cache;
    }
}
