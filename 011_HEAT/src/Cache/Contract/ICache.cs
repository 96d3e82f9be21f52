/*
 * Contract for a string-keyed cache with typed reads, build-on-miss reads, and removal by key or
 * by HeatCacheResetRule. Each removal also comes in a NoNotification or SuppressNotification form,
 * which is meant to change only this cache without telling other servers.
 */
using System.Collections.Generic;
using HEAT.Cache.Configuration;

namespace HEAT.Cache.Contract
{
    public interface ICache
    {
        void Insert<T>(string key, T value, ICacheConfiguration configuration = null);

        T GetValue<T>(string key);

        T GetValue<T>(string key, ICacheItemBuilder builder, ICacheConfiguration configuration = null);

        bool TryGetValue<T>(string key, out T value);

        bool Contains(string key);

        void Delete(string key);

        void Delete(IEnumerable<string> keys);

        IEnumerable<string> GetAllKeys();

        IEnumerable<string> GetKeysByRule(HeatCacheResetRule rule);

        IDictionary<string, object> GetItemsByRule(HeatCacheResetRule rule);

        void DeleteSuppressNotification(string key);

        void ResetCache(IEnumerable<HeatCacheResetRule> rules);

        void ResetCacheNoNotification(IEnumerable<HeatCacheResetRule> rules);

        void ResetCacheNoNotification(IEnumerable<string> keys);
    }
}
