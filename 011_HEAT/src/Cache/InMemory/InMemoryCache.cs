/*
 * Keeps items in a System.Runtime.Caching MemoryCache and, when given a notification strategy,
 * forwards deletions and rule resets to other servers. Null values are stored as a private
 * sentinel because MemoryCache does not accept null, and reads turn the sentinel back into
 * default(T). Delete and ResetCache change this cache and then notify. DeleteSuppressNotification
 * and both ResetCacheNoNotification overloads only change this cache. Expiry for each item comes
 * from CreatePolicy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Caching;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;

namespace HEAT.Cache.InMemory
{
    public class InMemoryCache : ICache, IDisposable
    {
        /// <summary>
        /// Stands in for stored nulls and is compared by reference only.
        /// </summary>
        private static readonly object NullValue = new object();

        private readonly MemoryCache memoryCache;
        private readonly ICacheNotificationStrategy notificationStrategy;
        private readonly TimeSpan defaultExpiration;

        public InMemoryCache(NameValueCollection memoryCacheSettings, ICacheNotificationStrategy notificationStrategy)
            : this(memoryCacheSettings, notificationStrategy, DefaultCacheConfiguration.DefaultExpiration)
        {
        }

        public InMemoryCache(NameValueCollection memoryCacheSettings, ICacheNotificationStrategy notificationStrategy, TimeSpan defaultExpiration)
        {
            // Settings may be null, and MemoryCache then uses its defaults.
            memoryCache = new MemoryCache("HeatCache", memoryCacheSettings);
            this.notificationStrategy = notificationStrategy;
            this.defaultExpiration = defaultExpiration;
        }

        public void Insert<T>(string key, T value, ICacheConfiguration configuration = null)
        {
            CheckKey(key);
            // Set replaces any existing item under the key, together with its policy.
            memoryCache.Set(key, value == null ? NullValue : value, CreatePolicy(configuration));
        }

        public T GetValue<T>(string key)
        {
            // A miss and a value of another type both yield default(T).
            TryGetValue(key, out T value);
            return value;
        }

        public T GetValue<T>(string key, ICacheItemBuilder builder, ICacheConfiguration configuration = null)
        {
            // A stored item of another type counts as a miss here, so it is overwritten by the
            // built value.
            if (TryGetValue(key, out T value))
            {
                return value;
            }

            if (builder == null)
            {
                return default(T);
            }

            value = builder.Build<T>();
            Insert(key, value, configuration);
            return value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default(T);
            if (key == null)
            {
                return false;
            }

            // Get returns null for a missing or expired item. That is why nulls are stored as the
            // sentinel.
            var stored = memoryCache.Get(key);
            if (stored == null)
            {
                return false;
            }

            // A stored null is a hit that yields default(T).
            if (ReferenceEquals(stored, NullValue))
            {
                return true;
            }

            // A value of another type is reported as a miss, so a stored int read as string
            // returns false.
            if (stored is T typed)
            {
                value = typed;
                return true;
            }

            return false;
        }

        public bool Contains(string key)
        {
            return key != null && memoryCache.Contains(key);
        }

        public void Delete(string key)
        {
            if (key == null)
            {
                return;
            }

            Delete(new[] { key });
        }

        public void Delete(IEnumerable<string> keys)
        {
            // Null keys are dropped, and an empty list neither removes nor notifies.
            var list = (keys ?? Enumerable.Empty<string>()).Where(k => k != null).ToList();
            if (list.Count == 0)
            {
                return;
            }

            // Local removal happens before notifying, so other servers are told only after this
            // cache has dropped the keys.
            ResetCacheNoNotification(list);
            notificationStrategy?.NotifyServersByKey?.Invoke(list);
        }

        public IEnumerable<string> GetAllKeys()
        {
            // The list is a snapshot, so later inserts and removals don't show in it.
            return memoryCache.Select(item => item.Key).ToList();
        }

        public IDictionary<string, object> GetItemsByRule(HeatCacheResetRule rule)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (rule == null)
            {
                return result;
            }

            foreach (var item in memoryCache)
            {
                if (rule.Matches(item.Key))
                {
                    // The sentinel goes back to callers as null.
                    result[item.Key] = ReferenceEquals(item.Value, NullValue) ? null : item.Value;
                }
            }

            return result;
        }

        public void DeleteSuppressNotification(string key)
        {
            if (key != null)
            {
                memoryCache.Remove(key);
            }
        }

        public IEnumerable<string> GetKeysByRule(HeatCacheResetRule rule)
        {
            if (rule == null)
            {
                return Enumerable.Empty<string>();
            }

            return memoryCache.Select(item => item.Key).Where(rule.Matches).ToList();
        }

        public void ResetCache(IEnumerable<HeatCacheResetRule> rules)
        {
            var list = (rules ?? Enumerable.Empty<HeatCacheResetRule>()).Where(r => r != null).ToList();
            if (list.Count == 0)
            {
                return;
            }

            ResetCacheNoNotification(list);
            // Other servers receive the rules, not the keys they matched here.
            notificationStrategy?.NotifyServersByRule?.Invoke(list);
        }

        public void ResetCacheNoNotification(IEnumerable<HeatCacheResetRule> rules)
        {
            var list = (rules ?? Enumerable.Empty<HeatCacheResetRule>()).Where(r => r != null).ToList();
            if (list.Count == 0)
            {
                return;
            }

            // Keys are collected before any removal, so the cache is not changed while it is
            // enumerated. A key goes if any rule matches it.
            var keys = memoryCache.Select(item => item.Key).Where(k => list.Any(r => r.Matches(k))).ToList();
            ResetCacheNoNotification(keys);
        }

        public void ResetCacheNoNotification(IEnumerable<string> keys)
        {
            foreach (var key in keys ?? Enumerable.Empty<string>())
            {
                if (key != null)
                {
                    memoryCache.Remove(key);
                }
            }
        }

        public void Dispose()
        {
            memoryCache.Dispose();
        }

        private CacheItemPolicy CreatePolicy(ICacheConfiguration configuration)
        {
            // A configuration's expiration replaces the default. With no configuration the
            // constructor's default applies and the item never slides.
            var expiration = configuration?.Expiration ?? defaultExpiration;
            var policy = new CacheItemPolicy();
            // Sliding is used only for a positive span of at most 365 days, the range MemoryCache
            // accepts. Other sliding requests fall back to absolute expiry.
            if (configuration != null && configuration.SlidingExpiration && expiration > TimeSpan.Zero && expiration <= TimeSpan.FromDays(365))
            {
                policy.SlidingExpiration = expiration;
            }
            else if (expiration == TimeSpan.MaxValue || expiration >= DateTimeOffset.MaxValue - DateTimeOffset.UtcNow)
            {
                // A span too large to add to the current time, such as TimeSpan.MaxValue, makes
                // the item never expire instead of overflowing DateTimeOffset.
                policy.AbsoluteExpiration = ObjectCache.InfiniteAbsoluteExpiration;
            }
            else
            {
                // A negative span clamps to now, so the item is already due. Twenty minutes gives
                // now plus twenty minutes.
                policy.AbsoluteExpiration = DateTimeOffset.UtcNow + (expiration < TimeSpan.Zero ? TimeSpan.Zero : expiration);
            }

            return policy;
        }

        private static void CheckKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
        }
    }
}
