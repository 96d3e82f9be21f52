/*
 * Reads and writes a tenant's concurrent-session limits. Reads try a shared cache entry keyed by
 * tenant first, then the supplied provider, and return a new default configuration when neither
 * has one. Writes store the three limits as system settings in the "ConcurrentSession" group and
 * log a security history event. They then delete the tenant's cache entry so the next read goes
 * past it. ReadConcurrentSessionConfigurationFromDb turns those stored settings back into a
 * configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using HEAT.Cache;
using HEAT.Cache.Configuration;

namespace DataLayer.Security
{
    public static class ConcurrentSessionController
    {
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration() { Expiration = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Holds one object per tenant id, added on each read; ConcurrentDictionary.GetOrAdd keeps
        /// a single entry per key even when several threads read the same tenant at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Never returns null. A cache hit is returned as is, without calling the provider. The
        /// provider is required even when the cache would have answered.
        /// </summary>
        public static ConcurrentSessionConfiguration GetConcurrentSessionConfiguration(string tenantId, IConcurrentSessionProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider", "Concurrent Session Configuration provider is required.");
            }
            HeatCacheKey cacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(tenantId, HeatCacheKeyFactory.TenantSettingsType.ConcurrentSessionSettings);
            tenantSyncObject.GetOrAdd(tenantId, k => new object());
            var result = HeatCacheController.Cache.GetValue<ConcurrentSessionConfiguration>(cacheKey);
            if (result == null)
            {
                result = provider.GetConfiguration();
                if (result == null)
                {
                    // Neither the cache nor the provider had a configuration, so callers get a
                    // freshly constructed one instead of null.
                    return new ConcurrentSessionConfiguration();
                }
            }
            return result;
        }

        public static void SetConcurrentSessionConfiguration(ISessionContextEx sessionContext, ChangeLogState changeLogState, ConcurrentSessionConfiguration settings)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException("sessionContext", "Session context is required.");
            }

            // The settings are saved before the cache entry is removed, and settings must be
            // non-null because its properties are read directly.
            SetConcurrentSessionConfigurationInternal(sessionContext, changeLogState, settings);

            var cacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(sessionContext.ApplicationID(), HeatCacheKeyFactory.TenantSettingsType.ConcurrentSessionSettings);
            // Without this delete, reads would keep returning the cached configuration from before
            // the change.
            HeatCacheController.Cache.Delete(cacheKey);
        }

        private static void SetConcurrentSessionConfigurationInternal(ISessionContextEx sessionContext, ChangeLogState changeLogState, ConcurrentSessionConfiguration settings)
        {
            // The three key names here must match the ones
            // ReadConcurrentSessionConfigurationFromDb looks up, or saved values read back as 0.
            SystemSettingsController.Update(sessionContext, changeLogState, "ConcurrentSession", "NamedUser", settings.ConcSessionNamedUser);
            SystemSettingsController.Update(sessionContext, changeLogState, "ConcurrentSession", "PrivilegedUser", settings.ConcSessionPrivilegedUser);
            SystemSettingsController.Update(sessionContext, changeLogState, "ConcurrentSession", "NonPrivilegedUser", settings.ConcSessionNonPrivilegedUser);

            // The event is built from this connection, so it does not dispose it. This using block
            // owns and closes the connection after the trace.
            using (var connection = new Connection(sessionContext))
            {
                using (var securityEvent =
                    new SecurityHistory.AuthorizedSecurityEvent(connection, SecurityHistory.SecurityEventType.ConcurrentSessionConfigurationChangedEvent)
                        { Message = string.Format(S._S("Concurrent Session configuration has been changed.")) })
                {
                    SecurityHistory.SecurityTrace.Instance.TraceEvent(securityEvent);
                }
            }
        }

        public static ConcurrentSessionConfiguration ReadConcurrentSessionConfigurationFromDb(IConnection connection)
        {
            // Returned unchanged when the "ConcurrentSession" group is missing or has no entries.
            ConcurrentSessionConfiguration result = ConcurrentSessionConfiguration.Empty;
            var settings = SystemSettingsController.Get(connection, "ConcurrentSession");
            if (settings != null && settings.Count > 0)
            {
                object propValue;

                // Each value goes through IConvertible.ToInt32 with a null provider, which uses
                // the current culture: a stored "3" becomes 3. A missing key or a non-IConvertible
                // value becomes 0, while a non-numeric string such as "abc" throws
                // FormatException.
                result = new ConcurrentSessionConfiguration
                {
                    ConcSessionNamedUser = settings.TryGetValue("NamedUser", out propValue) && propValue is IConvertible 
                        ? ((IConvertible)propValue).ToInt32(null) 
                        : 0,
                    
                    ConcSessionPrivilegedUser = settings.TryGetValue("PrivilegedUser", out propValue) && propValue is IConvertible 
                        ? ((IConvertible)propValue).ToInt32(null) 
                        : 0,

                    ConcSessionNonPrivilegedUser = settings.TryGetValue("NonPrivilegedUser", out propValue) && propValue is IConvertible 
                        ? ((IConvertible)propValue).ToInt32(null) 
                        : 0
                };
            }

            return result;
        }
    }
}
