/*
 * Stores each value as JSON under its key in the Redis database chosen by the IdentityRedisCache
 * setting, always through RedisConnection. A sliding item gets a companion key ending in |sliding
 * that holds its window in milliseconds. Each read renews both keys to that window, and listing
 * and deleting treat the pair as one item. Every removal method here reaches the same
 * ResetCacheNoNotification path. Expiry turns a configuration into an optional Redis TTL.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;
using HEAT.Cache.SyncStrategy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;

namespace HEAT.Cache.Redis
{
    /// <summary>
    /// A cache kept in a Redis server, kept in sync between servers through the publisher and subscriber.
    /// </summary>
    public class RedisCache : ICache
    {
        // read with the type, before a System.Web request can hide the application's appSettings from later reads
        private static readonly string _setting = ConfigurationManager.AppSettings[RedisConnection.SettingName];

        private readonly RedisPublisher _publisher;
        private readonly RedisSubscriber _subscriber;

        public RedisCache(RedisPublisher publisher, RedisSubscriber subscriber)
        {
            _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            _subscriber = subscriber ?? throw new ArgumentNullException(nameof(subscriber));
        }

        // values are kept as JSON; a sliding item keeps its expiry in the hash beside the value
        public void Insert<T>(string key, T value, ICacheConfiguration configuration = null)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            // No configuration, or a span that Expiry rejects, stores the item without a TTL.
            var expiry = Expiry(configuration);
            // A null value is written as the JSON text null and reads back as default(T) with a
            // hit.
            RedisConnection.Database(_setting).StringSet(key, JsonConvert.SerializeObject(value), expiry);
            // The companion gets the same TTL, so it lapses with the value. A 20-minute sliding
            // item stores 1200000 in it.
            if (configuration != null && configuration.SlidingExpiration && expiry.HasValue)
                RedisConnection.Database(_setting).StringSet(SlidingKey(key), (long)expiry.Value.TotalMilliseconds, expiry);
        }

        public T GetValue<T>(string key)
        {
            TryGetValue(key, out T value);
            return value;
        }

        public T GetValue<T>(string key, ICacheItemBuilder builder, ICacheConfiguration configuration = null)
        {
            // On a miss the builder's value is inserted. A value that fails to deserialize also
            // counts as a miss and is overwritten.
            if (TryGetValue(key, out T value) || builder == null)
                return value;

            value = builder.Build<T>();
            Insert(key, value, configuration);
            return value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default(T);
            if (key == null)
                return false;

            var stored = RedisConnection.Database(_setting).StringGet(key);
            if (stored.IsNull)
                return false;

            // Each read of a sliding item resets both TTLs to the stored window, so a 20-minute
            // item lasts until 20 minutes after its last read.
            var sliding = RedisConnection.Database(_setting).StringGet(SlidingKey(key));
            if (!sliding.IsNull)
            {
                var expiry = TimeSpan.FromMilliseconds((long)sliding);
                RedisConnection.Database(_setting).KeyExpire(key, expiry);
                RedisConnection.Database(_setting).KeyExpire(SlidingKey(key), expiry);
            }

            // A JSON error, such as text that doesn't fit T, is reported as a miss instead of
            // being thrown.
            try
            {
                value = JsonConvert.DeserializeObject<T>(stored);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checking existence doesn't renew a sliding item.
        /// </summary>
        public bool Contains(string key) => key != null && RedisConnection.Database(_setting).KeyExists(key);

        public void Delete(string key)
        {
            if (key != null)
                Delete(new[] { key });
        }

        public void Delete(IEnumerable<string> keys) => ResetCacheNoNotification(keys);

        public IEnumerable<string> GetAllKeys()
        {
            // Lists the keys of the configured database on the first endpoint and hides the
            // companion keys.
            return RedisConnection.Server(_setting).Keys(RedisConnection.DatabaseNumber).Select(k => (string)k).Where(k => !IsSlidingKey(k)).ToList();
        }

        public IEnumerable<string> GetKeysByRule(HeatCacheResetRule rule)
        {
            return rule == null ? Enumerable.Empty<string>() : GetAllKeys().Where(rule.Matches).ToList();
        }

        public IDictionary<string, object> GetItemsByRule(HeatCacheResetRule rule)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var key in GetKeysByRule(rule))
            {
                var stored = RedisConnection.Database(_setting).StringGet(key);
                // Values come back as Json.NET objects parsed from the stored text, not as the
                // inserted types. A key that expired after listing is skipped.
                if (!stored.IsNull)
                    result[key] = JToken.Parse(stored).ToObject<object>();
            }
            return result;
        }

        public void DeleteSuppressNotification(string key)
        {
            if (key != null)
                ResetCacheNoNotification(new[] { key });
        }

        // the items live in the one server that every application server reads, so removing them there resets them for the farm
        public void ResetCache(IEnumerable<HeatCacheResetRule> rules) => ResetCacheNoNotification(rules);

        public void ResetCacheNoNotification(IEnumerable<HeatCacheResetRule> rules)
        {
            var list = (rules ?? Enumerable.Empty<HeatCacheResetRule>()).Where(r => r != null).ToList();
            // Every key of the database is listed and tested against all rules, so a tenant-wide
            // rule removes each key that starts with that tenant's prefix.
            if (list.Count != 0)
                ResetCacheNoNotification(GetAllKeys().Where(k => list.Any(r => r.Matches(k))).ToList());
        }

        public void ResetCacheNoNotification(IEnumerable<string> keys)
        {
            var list = (keys ?? Enumerable.Empty<string>()).Where(k => k != null).ToList();
            if (list.Count != 0)
                RedisConnection.Database(_setting).KeyDelete(list.SelectMany(k => new RedisKey[] { k, SlidingKey(k) }).ToArray());
        }

        private static TimeSpan? Expiry(ICacheConfiguration configuration)
        {
            var expiration = configuration?.Expiration;
            // Null, zero or negative spans, and spans too large to add to now, give no TTL. Twenty
            // minutes gives a 20-minute TTL.
            if (expiration == null || expiration.Value <= TimeSpan.Zero || expiration.Value >= DateTimeOffset.MaxValue - DateTimeOffset.UtcNow)
                return null;
            return expiration;
        }

        private const string SlidingSuffix = "|sliding";

        private static string SlidingKey(string key) => key + SlidingSuffix;

        private static bool IsSlidingKey(string key) => key.EndsWith(SlidingSuffix, StringComparison.Ordinal);
    }
}
