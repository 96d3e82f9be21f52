/*
 * Holds the default-permission table name and two of its column names, and builds the general
 * cache key for that table's data for one application.
 */
using HEAT.Cache;

namespace SaaS.WebUI.AdminUI.Controllers
{
    internal static class DefaultPermissionQueries
    {
        public const string TableName = "Frs_def_default_permission";

        internal static class Columns
        {
            public const string field_TopLevelTab = "TopLevelTab";
            public const string tableRefs = "TableRefs";
        }

        public static HeatCacheKey GetCacheKey(string applicationId)
        {
            // A null or empty application id gives a null key rather than a key, so callers must
            // handle null.
            if (string.IsNullOrEmpty(applicationId))
            {
                return null;
            }
            return new HeatCacheKey(HeatCacheItemType.CacheGeneral, applicationId, TableName);
        }
    }
}
