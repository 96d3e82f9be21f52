/*
 * Reads a tenant's feature-flag state from the config service and turns it into an on/off answer,
 * optionally going through the shared HEAT cache. One lazily created instance holds the service
 * client taken from the service factory, and callers reach it through the static property.
 * IsTenantFeatureFlagEnabled calls TenantFeatureFlagValue and counts the states On and Pilot as
 * enabled. Every other value counts as disabled, including the empty string returned for a feature
 * the service does not list.
 */
namespace SaaS.WebUI.ConfigServices
{
    using System;
    using System.Linq;

    using CentralConfig.Contract;

    using DataLayer;

    using HEAT.Cache;
    using HEAT.Cache.Extensions;

    using ServiceManager.Service.Common;

    /// <summary>
    /// V4SP-123530; 17-May-23; Added ConfigServiceHelper for sole purpose of 
    /// calling TenantFeatureFlag for now. This is the start for the upcoming feature purging for the future.
    /// </summary>
    public class ConfigServiceHelper : IConfigServiceHelper
    {
        private readonly IConfigServiceAPI configServiceAPI;

        /// <summary>
        /// Shared instance, created on first access under the lock object below.
        /// </summary>
        private static ConfigServiceHelper configServiceHelper = null;
        private static readonly object obj = new object();

        private ConfigServiceHelper()
        {
            configServiceAPI = configServiceAPI ?? ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
        }

        public static ConfigServiceHelper ConfigServiceHelperInstance
        {
            get
            {
                // Every read takes the lock, so only one instance is built even when the first
                // calls race.
                lock (obj)
                {
                    configServiceHelper = configServiceHelper ?? new ConfigServiceHelper();
                }

                return configServiceHelper;
            }
        }

        #region TENANT FEATURE STATE
        /// <summary>
        /// Leveraged from Form Service
        /// </summary>
        public bool IsTenantFeatureFlagEnabled(ISessionContext SessionContext, string featureName, string cacheKey, TimeSpan timeSpan, bool isCacheRequired = true)
        {
            string state = TenantFeatureFlagValue(SessionContext, featureName, cacheKey, timeSpan, isCacheRequired);
            // Compares the state by its enum name text, so a cached string must match the enum's
            // ToString output exactly to count as enabled.
            if (state == TenantFeatureState.On.ToString() || state == TenantFeatureState.Pilot.ToString())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Leveraged from Form Service
        /// </summary>
        public string TenantFeatureFlagValue(ISessionContext SessionContext, string featureName, string cacheKey, TimeSpan timeSpan, bool isCacheRequired = true)
        {
            if (isCacheRequired)
            {
                string tenantState;
                // On a cache hit the stored string is returned without calling the service.
                HeatCacheController.Cache.TryGetValue<string>(cacheKey, out tenantState);
                // An empty cached value is treated as a miss. A feature the service does not list
                // is therefore stored as an empty string, fetched again on every call and
                // re-inserted with the given lifetime.
                if (string.IsNullOrEmpty(tenantState))
                {
                    // Takes the first state whose FeatureName matches exactly, which is
                    // case-sensitive. No match yields an empty string.
                    tenantState = configServiceAPI.GetTenantFeatureStates(SessionContext.ApplicationID()).FirstOrDefault(x => x.FeatureName == featureName)?.state.ToString() ?? string.Empty;
                    HeatCacheController.Cache.Insert<string>(cacheKey, tenantState, timeSpan);
                }
                return tenantState;
            }

            // Uncached path: queries the service on every call and uses the same empty-string
            // default.
            var state = configServiceAPI.GetTenantFeatureStates(SessionContext.ApplicationID()).FirstOrDefault(x => x.FeatureName == featureName)?.state;
            return state?.ToString() ?? string.Empty;
        }
        #endregion
    }
}
