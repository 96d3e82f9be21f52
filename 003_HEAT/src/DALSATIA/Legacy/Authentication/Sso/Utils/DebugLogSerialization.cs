/*
 * Converts arrays of SSO diagnostic log items to and from JSON using Json.NET default settings, so
 * DetailType is written as its numeric enum value and UtcLogTime as an ISO 8601 date.
 */
using HEAT.Legacy.Authentication.Sso.Logging;
using JetBrains.Annotations;

using Newtonsoft.Json;
using ServiceManager.JsonReadWrite;

namespace HEAT.Legacy.Authentication.Sso.Utils
{
    public static class DebugLogSerialization
    {
        public static string SerializeLoggedItems(ClientSsoLogItem[] loggedItems)
        {
            return JsonConvert.SerializeObject(loggedItems);
        }

        public static ClientSsoLogItem[] DeserializeLogItems(string strValue)
        {
            return JsonConvert.DeserializeObject<ClientSsoLogItem[]>(strValue);
        }
    }

}
