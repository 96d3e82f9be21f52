/*
 * Named builders for frequently used keys. Each passes its values as parts to HeatCacheKey.
 */
namespace HEAT.Cache
{
    public static class HeatCacheKeyFactory
    {
        public enum TenantSettingsType
        {
            Config,
            Merged,
            Management,
            AccountLocking,
            AuthSecuritySettings,
            ConcurrentSessionSettings,
            FullTextIndexRebuild,
            ObjectCount
        }

        public static HeatCacheKey GetUserSessionKey(string tenantId, string sessionId)
        {
            return new HeatCacheKey(HeatCacheItemType.Session, tenantId, sessionId);
        }

        public static HeatCacheKey GetUserInfoKey(string tenantId, string loginId)
        {
            // Login "bob" in tenant "T1" gives "t1:Cache_User:UserInfo:bob".
            return new HeatCacheKey(HeatCacheItemType.Cache_User, tenantId, "UserInfo", loginId);
        }

        public static HeatCacheKey GetTenantSettingsKey(string tenantId, TenantSettingsType settingsType = TenantSettingsType.Config)
        {
            // The settings type renders by name, so the default gives "t1:TenantSettings:Config"
            // for tenant "T1".
            return new HeatCacheKey(HeatCacheItemType.TenantSettings, tenantId, settingsType);
        }
    }
}
