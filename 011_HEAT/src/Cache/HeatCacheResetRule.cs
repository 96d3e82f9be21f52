/*
 * Describes which cache keys to remove. A rule can cover a whole tenant, one item type of a
 * tenant, keys under a partial key, or one exact key with its language variants.
 * GetKeyStartPattern rebuilds the prefix HeatCacheKey renders, and Matches tests a key string
 * against it ordinally. The cache implementations apply a rule by testing every stored key.
 */
using System;
using Newtonsoft.Json;

namespace HEAT.Cache
{
    [Serializable]
    public class HeatCacheResetRule
    {
        public HeatCacheResetRule()
        {
        }

        public HeatCacheResetRule(string tenantId)
        {
            TenantId = tenantId;
        }

        public HeatCacheResetRule(string tenantId, HeatCacheItemType itemType)
            : this(tenantId)
        {
            ItemType = itemType;
        }

        public HeatCacheResetRule(string tenantId, HeatCacheItemType itemType, string key)
            : this(tenantId, itemType)
        {
            Key = key;
        }

        public HeatCacheResetRule(HeatCacheKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            TenantId = key.TenantId;
            ItemType = key.ItemType;
            Key = key.ToString();
            // A rule built from a key is exact, and its Key keeps any language suffix that key
            // had.
            IsFullKey = true;
        }

        public string TenantId { get; set; }

        public HeatCacheItemType? ItemType { get; set; }

        public string Key { get; set; }

        public bool IsFullKey { get; set; }

        public string SessionId { get; set; }

        public bool? DbDetachRequired { get; set; }

        public string GetKeyStartPattern()
        {
            if (IsFullKey)
            {
                return Key;
            }

            // Without an item type only the tenant prefix remains, so "t1:" matches every key of
            // tenant "T1".
            if (ItemType == null)
            {
                return HeatCacheKey.GetTenantPrefix(TenantId);
            }

            // A partial Key extends the prefix, so ("T1", Cache_User, "UserInfo") matches
            // "t1:Cache_User:UserInfo:bob".
            return HeatCacheKey.GetPrefix(TenantId, ItemType.Value) + (Key ?? string.Empty);
        }

        public bool Matches(string cacheKey)
        {
            if (cacheKey == null)
            {
                return false;
            }

            if (IsFullKey)
            {
                // An exact rule also takes the key's language variants, so Key "k" matches
                // "k|en-US" but not "kx".
                return string.Equals(cacheKey, Key, StringComparison.Ordinal)
                    || cacheKey.StartsWith(Key + HeatCacheKey.LanguageSeparator, StringComparison.Ordinal);
            }

            return cacheKey.StartsWith(GetKeyStartPattern(), StringComparison.Ordinal);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
