/*
 * Declares how callers read a tenant feature flag, either as on or off or as its string value,
 * passing a cache key, a time span and a switch for whether caching is required.
 */
namespace SaaS.WebUI.ConfigServices
{
    using System;

    using DataLayer;

    public interface IConfigServiceHelper
    {
        bool IsTenantFeatureFlagEnabled(ISessionContext SessionContext, string featureName, string cacheKey, TimeSpan timeSpan, bool isCacheRequired = true);

        string TenantFeatureFlagValue(ISessionContext SessionContext, string featureName, string cacheKey, TimeSpan timeSpan, bool isCacheRequired = true);
    }
}
