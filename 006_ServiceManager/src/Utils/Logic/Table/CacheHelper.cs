/*
 * Records the last forced invalidation time for each map path and key, and raises CacheInvalidated
 * each time one is forced. IsValid compares that time with the moment an entry was cached.
 */
using System;
using System.Collections.Concurrent;

namespace ServiceManager.Utils.Logic.Table
{
    public static class CacheHelper
    {
        private static readonly ConcurrentDictionary<string, DateTime> invalidations =
            new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static event Action<string, string> CacheInvalidated;

        public static void ForceInvalidateCache(string mapPath, string key)
        {
            if (string.IsNullOrEmpty(mapPath))
            {
                throw new ArgumentNullException(nameof(mapPath));
            }

            // Stored in UTC, so cachedAtUtc passed to IsValid must be UTC too; a later call
            // overwrites the earlier time.
            invalidations[MakeKey(mapPath, key)] = DateTime.UtcNow;
            CacheInvalidated?.Invoke(mapPath, key);
        }

        public static DateTime? GetInvalidationTime(string mapPath, string key)
        {
            DateTime time;
            return invalidations.TryGetValue(MakeKey(mapPath, key), out time) ? time : (DateTime?)null;
        }

        public static bool IsValid(string mapPath, string key, DateTime cachedAtUtc)
        {
            var invalidatedAt = GetInvalidationTime(mapPath, key);
            // The comparison is strict: an entry cached at the exact tick of the invalidation
            // counts as stale.
            return invalidatedAt == null || invalidatedAt.Value < cachedAtUtc;
        }

        private static string MakeKey(string mapPath, string key)
        {
            // A null key maps the same as an empty one, so ("Tables", null) and ("Tables", "")
            // both become "Tables|".
            return mapPath + "|" + (key ?? string.Empty);
        }
    }
}
