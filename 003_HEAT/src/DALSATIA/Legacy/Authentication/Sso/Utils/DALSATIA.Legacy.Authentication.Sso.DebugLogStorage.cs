/*
 * Stores the log items of a diagnostic SSO run as a JSON string in a default user option keyed by
 * provider name, and reads them back. Saving an empty array stores null. Reading a missing or
 * empty option returns a shared empty array.
 */
using HEAT.Legacy.Authentication.Sso.Logging;
using JetBrains.Annotations;
using DataLayer;


namespace HEAT.Legacy.Authentication.Sso.Utils
{
    public static class DebugLogStorage
    {
        private static readonly ClientSsoLogItem[] EmptyItems = new ClientSsoLogItem[0];

        public static ClientSsoLogItem[] SaveDebugLoggedItems(ISsoLogger logger, string providerName, ISessionContext sessionContext)
        {
            // The cast requires the logger to be a DebugErrorLogImpl; any other ISsoLogger throws
            // InvalidCastException.
            var loggedItems = ((DebugErrorLogImpl) logger).GetLoggedItems();
            WriteSsoLogItems(providerName, loggedItems, sessionContext);
            return loggedItems;
        }

        public static void WriteSsoLogItems(string providerName, ClientSsoLogItem[] loggedItems, ISessionContext sessionContext)
        {
            string strValue = null;
            if (loggedItems.Length > 0)
            {
                strValue = DebugLogSerialization.SerializeLoggedItems(loggedItems);
            }

            // Each save overwrites the previous run for the same provider; for example, provider
            // MyIdp uses the key SsoDiag:MyIdp.
            var cacheKey = MakeSsoRequestDiagCacheKey(providerName);

            using (var conn = new Connection(sessionContext))
            {
                UserOptionController.SaveDefaultOption(cacheKey, strValue, conn);
            }
        }

        public static ClientSsoLogItem[] ReadSsoLoggedItems(string providerName, ISessionContext sessionContext)
        {
            var cacheKey = MakeSsoRequestDiagCacheKey(providerName);
            using (var conn = new Connection(sessionContext))
            {
                var item = UserOptionController.GetDefaultOption(conn, cacheKey, null);
                if (string.IsNullOrEmpty(item))
                {
                    return EmptyItems;
                }

                return DebugLogSerialization.DeserializeLogItems(item);
            }
        }

        private static string MakeSsoRequestDiagCacheKey(string providerName)
        {
            return $"SsoDiag:{providerName}";
        }
    }
}
