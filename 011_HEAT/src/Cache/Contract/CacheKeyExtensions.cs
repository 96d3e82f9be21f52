/*
 * Deletes a set of HeatCacheKey objects by their rendered strings, skipping null keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace HEAT.Cache.Contract
{
    public static class CacheKeyExtensions
    {
        public static void Delete(this ICache cache, IEnumerable<HeatCacheKey> keys)
        {
            cache.Delete(keys.Where(k => k != null).Select(k => k.ToString()).ToList());
        }
    }
}
