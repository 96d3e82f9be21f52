/*
 * Contract for a per-tenant string cache with lookup, overwrite and removal by key.
 */
namespace ServiceManager.ServiceManagerCache.ManagerCacheProvider
{
    public interface IExternalChannelCacheProvider
    {
        string TenantId { get; }

        bool TryGetValue(string key, out string value);

        void SetValue(string key, string value);

        void Remove(string key);
    }
}
