using System;
using System.Collections.Generic;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;
using HEAT.Cache.SyncStrategy;

namespace HEAT.Cache.Redis
{
    /// <summary>
    /// A cache kept in a Redis server, kept in sync between servers through the publisher and subscriber.
    /// </summary>
    public class RedisCache : ICache
    {
        private readonly RedisPublisher _publisher;
        private readonly RedisSubscriber _subscriber;

        public RedisCache(RedisPublisher publisher, RedisSubscriber subscriber)
        {
            _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            _subscriber = subscriber ?? throw new ArgumentNullException(nameof(subscriber));
        }

        public void Insert<T>(string key, T value, ICacheConfiguration configuration = null) => throw new NotImplementedException();

        public T GetValue<T>(string key) => throw new NotImplementedException();

        public T GetValue<T>(string key, ICacheItemBuilder builder, ICacheConfiguration configuration = null) => throw new NotImplementedException();

        public bool TryGetValue<T>(string key, out T value) => throw new NotImplementedException();

        public bool Contains(string key) => throw new NotImplementedException();

        public void Delete(string key) => throw new NotImplementedException();

        public void Delete(IEnumerable<string> keys) => throw new NotImplementedException();

        public IEnumerable<string> GetAllKeys() => throw new NotImplementedException();

        public IEnumerable<string> GetKeysByRule(HeatCacheResetRule rule) => throw new NotImplementedException();

        public IDictionary<string, object> GetItemsByRule(HeatCacheResetRule rule) => throw new NotImplementedException();

        public void DeleteSuppressNotification(string key) => throw new NotImplementedException();

        public void ResetCache(IEnumerable<HeatCacheResetRule> rules) => throw new NotImplementedException();

        public void ResetCacheNoNotification(IEnumerable<HeatCacheResetRule> rules) => throw new NotImplementedException();

        public void ResetCacheNoNotification(IEnumerable<string> keys) => throw new NotImplementedException();
    }
}
