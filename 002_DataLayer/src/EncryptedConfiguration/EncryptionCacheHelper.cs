/*
 * Keeps every tenant's encryption key in one shared cache entry under
 * "TenantEncryptionConfigKeys", holding an EncryptionCache list of tenant/key pairs.
 * GetkeyfromCache reads that entry. When the entry or the tenant is missing, it fetches the key
 * from the config service, adds it and reinserts the whole entry with a one-day expiration.
 * ClearCache deletes the entry, dropping keys for all tenants at once.
 */
using System.Collections.Generic;
using System;
using HEAT.Cache;
using CentralConfig.Contract;
using ServiceManager.Service.Common;
using System.Threading;

namespace DataLayer.EncryptedConfiguration
{
    public class EncryptionCacheHelper
    {
        private const string CacheKeyConstant = "TenantEncryptionConfigKeys";
        /// <summary>
        /// Expiration applies to the whole entry and starts again each time a tenant is added,
        /// because the entry is reinserted.
        /// </summary>
        private int CacheExpirationDays = 1;
        public EncryptionCacheHelper()
        {
        }

        public static void ClearCache()
        {
            HeatCacheController.Cache.Delete(new HeatCacheKey(CacheKeyConstant));
        }

        public EncryptionKey GetkeyfromCache(string tenantId)
        {
            EncryptionCache cache;
            EncryptionKey key;
            if (!HeatCacheController.Cache.TryGetValue<EncryptionCache>(GetKey().ToString(), out cache)) //no Master record in cache so create a new one
            {
                cache = new EncryptionCache();
                key = GetKeyFromConfingService(tenantId);
                cache.Add(tenantId, key);
                var expiration = new HeatCacheExpirationSetting();
                expiration.Expiration = TimeSpan.FromDays(CacheExpirationDays);
                HeatCacheController.Cache.Insert(GetKey(), cache, expiration);
            }
            else if(!cache.GetKey(tenantId, out key))//No key present for given tenant, reading and inserting into the cache again
            {
                // A tenant miss changes the cached list in place and then reinserts it, restarting
                // the one-day expiration for all tenants.
                key = GetKeyFromConfingService(tenantId);
                cache.Add(tenantId, key);
                var expiration = new HeatCacheExpirationSetting();
                expiration.Expiration = TimeSpan.FromDays(CacheExpirationDays);
                HeatCacheController.Cache.Insert(GetKey(), cache, expiration);
            }
            return key;
        }

        /// <summary>
        /// Virtual, so a subclass can supply keys without calling the config service.
        /// </summary>
        public virtual EncryptionKey GetKeyFromConfingService(string tenantId)
        {
            return ServiceFactory.GetService<IConfigServiceAPI>().GetEncryptionKey(tenantId);
        }
        internal HeatCacheKey GetKey()
        {
            return new HeatCacheKey(CacheKeyConstant);
        }

        public class EncryptionCache
        {
            public List<EncryptionKeyCache> List;
            /// <summary>
            /// Guards List: Add takes the write lock and GetKey the read lock, so lookups can run
            /// together but not during an add.
            /// </summary>
            readonly ReaderWriterLockSlim lockCacheAccess = new ReaderWriterLockSlim();
            public EncryptionCache()
            {
                List = new List<EncryptionKeyCache>();
            }

            /// <summary>
            /// Add does not check for an existing entry; if the same tenant is added twice, GetKey
            /// returns the first one.
            /// </summary>
            public void Add(string tenant, EncryptionKey key)
            {
                var keyCache = new EncryptionKeyCache
                {
                    tenantId = tenant,
                    key = key
                };
                lockCacheAccess.EnterWriteLock();
                try
                {
                    List.Add(keyCache);               
                }
                finally { lockCacheAccess.ExitWriteLock();}
            }

            public bool GetKey(string tenant, out EncryptionKey key)
            {
                var found = false;
                key = null;
                EncryptionCacheHelper.EncryptionKeyCache keyCache = null;
                if (List != null)
                {
                    lockCacheAccess.EnterReadLock();
                    try
                    {
                        // Tenant ids match case-insensitively, so "TenantA" finds a key stored for
                        // "tenanta".
                        keyCache = List.Find(item => item.tenantId.Equals(tenant, StringComparison.InvariantCultureIgnoreCase));
                    }
                    finally
                    {
                        lockCacheAccess.ExitReadLock();
                    }
                }
                // A stored null key still counts as found, so a null returned by the config
                // service is cached and handed back as null.
                if (keyCache != null)
                {
                    found = true;
                    key = keyCache.key;                    
                }
                return found;
            }
            
        }

        public class EncryptionKeyCache
        {
            public string tenantId;
            public EncryptionKey key;
        }
    }
}
