/*
 * Keyed metadata cache contract. GetItem takes a key, a creation function, a sync object and the
 * session. Items are removed by key, or cleared by tenant and item types for a given update kind,
 * and IsInCache and TryGetItem probe by key.
 */
using System;
using System.Collections.Generic;
using HEAT.Cache;
using HEAT.Cache.Contract;

namespace DataLayer.Revisions.R1
{
    public interface IMetaDataCachingStrategy
    {
        T GetItem<T>(string key, Func<T> createItem, object syncObject, ISessionContext sessionContext)
            where T : class;

        void DeleteItem(string key);

        void DeleteItem(IEnumerable<string> keys);

        /// <summary>
        /// A lone string argument binds to DeleteItem(string) instead of this overload, while a
        /// string array binds here.
        /// </summary>
        void DeleteItem(params string[] keys);

        void Clear(string tenantId, HeatCacheItemType heatCacheItemType, CacheUpdateKind cacheUpdateKind);
        
        void ClearList(string tenantId, IEnumerable<HeatCacheItemType> heatCacheItemTypeList, CacheUpdateKind cacheUpdateKind);

        bool IsInCache(string key);

        bool TryGetItem<T>(string key, out T result) where T : class;
    }
}
