/*
 * Builds cache key strings of the form tenant:ItemType:part:part with an optional |LanguagePack
 * suffix, or wraps a ready-made string. Equality and hashing compare the rendered string
 * ordinally, so a raw key and a built key are equal when they render the same text. The prefix
 * helpers are shared with HeatCacheResetRule, so rules match this layout.
 */
using System;
using System.Globalization;
using System.Linq;

namespace HEAT.Cache
{
    [Serializable]
    public class HeatCacheKey
    {
        internal const char Separator = ':';
        internal const char LanguageSeparator = '|';

        private readonly string rawKey;

        public HeatCacheKey(string key)
        {
            // A raw key leaves ItemType, TenantId and Parts null and renders exactly as given.
            rawKey = key ?? throw new ArgumentNullException(nameof(key));
        }

        public HeatCacheKey(HeatCacheItemType itemType, string tenantId, params object[] parts)
        {
            ItemType = itemType;
            TenantId = tenantId ?? string.Empty;
            // Parts are rendered with the invariant culture, so numbers don't vary with the thread
            // culture, and null parts become empty.
            Parts = (parts ?? new object[0]).Select(p => Convert.ToString(p, CultureInfo.InvariantCulture) ?? string.Empty).ToArray();
        }

        public HeatCacheItemType? ItemType { get; private set; }

        public string TenantId { get; private set; }

        public string[] Parts { get; private set; }

        public string LanguagePack { get; set; }

        public override string ToString()
        {
            if (rawKey != null)
            {
                return rawKey;
            }

            // For example, tenant "T1", type Session, part "abc" and pack "de" render as
            // "t1:Session:abc|de".
            var key = GetPrefix(TenantId, ItemType.Value) + string.Join(Separator.ToString(), Parts);
            return string.IsNullOrEmpty(LanguagePack) ? key : key + LanguageSeparator + LanguagePack;
        }

        public override bool Equals(object obj)
        {
            return obj is HeatCacheKey other && string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(ToString());
        }

        internal static string GetTenantPrefix(string tenantId)
        {
            // The tenant is lowercased, so "T1" and "t1" produce the same keys.
            return (tenantId ?? string.Empty).ToLowerInvariant() + Separator;
        }

        internal static string GetPrefix(string tenantId, HeatCacheItemType itemType)
        {
            return GetTenantPrefix(tenantId) + itemType + Separator;
        }

        public static implicit operator string(HeatCacheKey key)
        {
            return key?.ToString();
        }
    }
}
