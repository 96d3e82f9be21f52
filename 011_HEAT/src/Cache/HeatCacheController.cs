/*
 * Holds the process-wide cache. Reading Cache creates a plain InMemoryCache without notification
 * on first use. Initialize swaps in another cache and disposes the replaced one when it is
 * disposable. Dispose clears the field, so the next read builds a fresh default cache.
 */
using System;
using HEAT.Cache.Contract;
using HEAT.Cache.InMemory;

namespace HEAT.Cache
{
    public static class HeatCacheController
    {
        private static readonly object SyncRoot = new object();
        private static ICache cache;

        public static ICache Cache
        {
            get
            {
                // This is the fast path without the lock. The lock then re-checks, so only one
                // default cache gets created.
                var current = cache;
                if (current != null)
                {
                    return current;
                }

                lock (SyncRoot)
                {
                    return cache ?? (cache = new InMemoryCache(null, null));
                }
            }
        }

        public static void Initialize(ICache newCache)
        {
            if (newCache == null)
            {
                throw new ArgumentNullException(nameof(newCache));
            }

            lock (SyncRoot)
            {
                var old = cache;
                cache = newCache;
                // Re-initializing with the same instance must not dispose the cache that is now in
                // use.
                if (!ReferenceEquals(old, newCache))
                {
                    (old as IDisposable)?.Dispose();
                }
            }
        }

        public static void Dispose()
        {
            lock (SyncRoot)
            {
                (cache as IDisposable)?.Dispose();
                cache = null;
            }
        }
    }
}
