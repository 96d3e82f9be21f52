/*
 * Clears several cache item types for a tenant by calling Clear once per type, in list order, with
 * the same update kind.
 */
using System.Collections.Generic;
using HEAT.Cache;

namespace DataLayer.Revisions.R1
{
    internal partial class MetaDataRepository
    {
        private partial class WebCachingStrategy
        {
            public void ClearList(string tenantId, IEnumerable<HeatCacheItemType> heatCacheItemTypeList, CacheUpdateKind cacheUpdateKind)
            {
                // A null list is a no-op rather than an error.
                if (heatCacheItemTypeList == null)
                    return;

                foreach (var heatCacheItemType in heatCacheItemTypeList)
                {
                    Clear(tenantId, heatCacheItemType, cacheUpdateKind);
                }
            }
        }
    }
}
