/*
 * Keeps one in-memory string cache per tenant for the life of the process, creating it on the
 * first request for that tenant. Tenant ids and the keys inside each cache both compare without
 * regard to case.
 */
using System;
using System.Collections.Concurrent;

namespace ServiceManager.ServiceManagerCache.ManagerCacheProvider
{
    public static class CacheProvider
    {
        private static readonly ConcurrentDictionary<string, IExternalChannelCacheProvider> Providers =
            new ConcurrentDictionary<string, IExternalChannelCacheProvider>(StringComparer.OrdinalIgnoreCase);

        public static IExternalChannelCacheProvider ExternalIntegrationCacheProvider(string tenantId)
        {
            // A null tenant id maps to the empty-string entry; under a race GetOrAdd may run the
            // factory twice, but every caller gets the single stored instance.
            return Providers.GetOrAdd(tenantId ?? string.Empty, id => new ExternalChannelCacheProvider(id));
        }

        private sealed class ExternalChannelCacheProvider : IExternalChannelCacheProvider
        {
            private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public ExternalChannelCacheProvider(string tenantId)
            {
                TenantId = tenantId;
            }

            public string TenantId { get; }

            public bool TryGetValue(string key, out string value)
            {
                return _values.TryGetValue(key, out value);
            }

            public void SetValue(string key, string value)
            {
                _values[key] = value;
            }

            public void Remove(string key)
            {
                string removed;
                // Removing a key that is absent has no effect.
                _values.TryRemove(key, out removed);
            }
        }
    }
}
