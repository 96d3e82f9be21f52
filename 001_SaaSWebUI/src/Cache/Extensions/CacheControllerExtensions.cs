/*
 * Extension methods that rebuild a cache reset rule, keeping its tenant ID and converting any item
 * type by name.
 */
using System;
using System.Web;
using HEAT.Cache;
namespace SaaS.WebUI.Cache.Extensions
{
    public static class CacheControllerExtensions
    {
        public static HeatCacheResetRule ToCacheControlRule(this HeatCacheResetRule rule)
        {
            if (rule.ItemType != null)
            {
                rule.ItemType.Value.ToCacheControlItemType();
            }
            if (rule.ItemType == null)
            {
                // A rule with no item type becomes a tenant-only rule.
                return new HeatCacheResetRule(rule.TenantId);
            }
            return new HeatCacheResetRule(
                rule.TenantId,
                rule.ItemType.Value.ToCacheControlItemType());
        }

        public static HeatCacheItemType ToCacheControlItemType(this HeatCacheItemType itemType)
        {
            // Source and target are the same enum, so this round trip through ToString and
            // Enum.Parse yields an equal value.
            return (HeatCacheItemType)Enum.Parse(typeof(HeatCacheItemType), itemType.ToString());
        }
    }
}
