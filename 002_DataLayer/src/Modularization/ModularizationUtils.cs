using System;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Modularization
{
    public static class ModularizationUtils
    {
        private const string ClearAllMetadataKeyFmt = "Metadata*:{0}";

        /// <summary>
        /// Creates a metadata cache key to reset the module object cache for a tenant.
        /// </summary>
        [Obsolete("Use CreateClearAllMetaDataCacheKey")]
        public static string CreateClearAllMetaDataKey(string appId)
        {
            return string.Format(ClearAllMetadataKeyFmt, appId);
        }

        /// <summary>
        /// Create a metadata cache reset rule to clear the module object cached for a tenant
        /// </summary>
        public static HeatCacheResetRule CreateClearMetaDataCacheRule(string tenantId)
        {
            return new HeatCacheResetRule(new HeatCacheKey(HeatCacheItemType.Default, tenantId));
        }

        /// <summary>
        /// Notify the system of module updates.
        /// </summary>
        public static void NotifyModularizationChanges(string tenantId, ISessionContext sessionContext)
        {
            HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(tenantId) });
        }
    }
}
