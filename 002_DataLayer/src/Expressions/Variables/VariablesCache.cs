/*
 * Process-wide singleton that forwards inserts, removals and reads to one cache resolved through
 * HeatCacheResolver. Every insert uses the same default cache configuration. The instance is
 * created lazily under double-checked locking.
 */
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;

namespace DataLayer.Expressions.Variables
{
    public class VariablesCache : IVariablesCache
    {
        /// <summary>
        /// Volatile, so a thread that sees a non-null instance outside the lock also sees it fully
        /// created.
        /// </summary>
        private static volatile VariablesCache s_instance = null;

        private static object s_syncRoot = new object();

        private static ICache s_cache;

        private static DefaultCacheConfiguration s_cacheConfiguration = new DefaultCacheConfiguration();

        private VariablesCache()
        {
        }

        public static VariablesCache Instance
        {
            get
            {
                if (s_instance == null)
                {
                    lock (s_syncRoot)
                    {
                        if (s_instance == null)
                        {
                            InitializeInstance();
                        }
                    }
                }

                return s_instance;
            }
        }

        private static void InitializeInstance()
        {
            // The cache is assigned before the instance is published, so any caller that gets
            // Instance finds s_cache already set.
            s_cache = new HeatCacheResolver().Resolve();
            s_instance = new VariablesCache();
        }

        public void Insert(string key, object value)
        {
            s_cache.Insert(key, value, s_cacheConfiguration);
        }

        public void Remove(string key)
        {
            s_cache.Delete(key);
        }

        public T TryRead<T>(string key) where T : class
        {
            // The success flag is ignored; the method returns whatever TryGetValue leaves in the
            // out value.
            s_cache.TryGetValue<T>(key, out T value);

            return value;
        }
    }
}
