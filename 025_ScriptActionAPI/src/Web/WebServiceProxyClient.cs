/*
 * Caches web service proxy objects in a process-wide static map, per tenant and WSDL address, both
 * compared ignoring case; a null tenant uses the empty-string slot.
 */
using System;
using System.Collections.Concurrent;

namespace ScriptActionAPI.Web
{
    public static class WebServiceProxyClient
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> CachedProxies =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public static object GetOrAddProxy(string tenantId, string wsdlUrl, Func<string, object> factory)
        {
            var proxies = CachedProxies.GetOrAdd(tenantId ?? string.Empty, key => new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            // Under concurrent calls the factory may run more than once for the same address, but
            // only one result is stored and returned.
            return proxies.GetOrAdd(wsdlUrl, factory);
        }

        public static void ClearCachedProxies(string tenantId)
        {
            ConcurrentDictionary<string, object> removed;
            // Drops every proxy cached for that tenant at once.
            CachedProxies.TryRemove(tenantId ?? string.Empty, out removed);
        }
    }
}
