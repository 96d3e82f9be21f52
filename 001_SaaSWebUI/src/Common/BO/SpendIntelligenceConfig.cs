/*
 * Holds a config entry's type and enabled flag, plus a helper that builds its cache key.
 */
using Newtonsoft.Json;
using System;

namespace SaaS.WebUI.Common.BO
{
    public class SpendIntelligenceConfig
    {
        public string Type { get; set; }
        public bool Enabled { get; set; }

        public static string CreateConfigCacheItemKey(string tenantId, string type)
        {
            // For example, tenant "t1" and type "X" give "t1|SpendIntelligenceConfig|X".
            return string.Format("{0}|SpendIntelligenceConfig|{1}", tenantId, type);
        }
    }
}
