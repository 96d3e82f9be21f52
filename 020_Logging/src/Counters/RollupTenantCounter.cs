/*
 * Keeps in-memory counts per UTC hour, tenant, counter object and detail text, shared by every
 * thread in the process. AddCount adds to the current hour's bucket and, on the first call in a
 * new hour, drops buckets older than 48 hours. GetCounters returns snapshots filtered by hour,
 * tenant or both, sorted by hour and then by tenant. Each count sits in a one-element array, so
 * Interlocked can update it in place without replacing the dictionary entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ServiceManager.Logging;

namespace Logging.Counters
{
    public static class RollupTenantCounter
    {
        private const int HoursKept = 48;
        private static readonly ConcurrentDictionary<CounterKey, long[]> Counters = new ConcurrentDictionary<CounterKey, long[]>();
        /// <summary>
        /// Holds the last hour for which Prune ran; it starts at 0, so the first AddCount always
        /// prunes.
        /// </summary>
        private static int _lastPrunedHour;

        public class TenantCounter
        {
            public int HourTime { get; set; }

            public string TenantId { get; set; }

            public string CounterObject { get; set; }

            public string CounterDetail { get; set; }

            public long Count { get; set; }
        }

        public static int CurrentHourTime
        {
            get { return ToHourTime(DateTime.UtcNow); }
        }

        /// <summary>
        /// An hour time is the yyyyMMddHH digits read as an int. The fixed-width fields keep
        /// numeric order the same as time order, but the differences are not hour counts, because
        /// hour 23 is followed by the next day's hour 00.
        /// </summary>
        public static int ToHourTime(DateTime utcTime)
        {
            return int.Parse(utcTime.ToString("yyyyMMddHH", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public static void AddCount(string tenantId, TenantCounterObject counterObject, string counterDetail, long count = 1)
        {
            int hourTime = CurrentHourTime;
            // A null tenant or detail is stored as an empty string, so it is grouped with empty
            // values.
            var key = new CounterKey(hourTime, tenantId ?? string.Empty, counterObject, counterDetail ?? string.Empty);
            long[] value = Counters.GetOrAdd(key, k => new long[1]);
            Interlocked.Add(ref value[0], count);
            Prune(hourTime);
        }

        public static void AddCount(string tenantId, TenantCounterObject counterObject, IEnumerable<KeyValuePair<string, long>> counts)
        {
            if (counts == null)
            {
                return;
            }

            foreach (var pair in counts)
            {
                AddCount(tenantId, counterObject, pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// An hour time of 0 matches every hour.
        /// </summary>
        public static TenantCounter[] GetCounters(int hourTime)
        {
            return Select(c => hourTime == 0 || c.HourTime == hourTime);
        }

        public static TenantCounter[] GetCounters(string tenantId)
        {
            // Tenant ids are compared ignoring case, the same way CounterKey compares them.
            return Select(c => string.Equals(c.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));
        }

        public static TenantCounter[] GetCounters(int hourTime, string tenantId)
        {
            return Select(c => (hourTime == 0 || c.HourTime == hourTime) && string.Equals(c.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));
        }

        private static TenantCounter[] Select(Func<CounterKey, bool> filter)
        {
            return Counters
                .Where(pair => filter(pair.Key))
                .OrderBy(pair => pair.Key.HourTime)
                .ThenBy(pair => pair.Key.TenantId)
                .Select(pair => new TenantCounter
                {
                    HourTime = pair.Key.HourTime,
                    TenantId = pair.Key.TenantId,
                    CounterObject = pair.Key.CounterObject.ToString(),
                    CounterDetail = pair.Key.CounterDetail,
                    Count = Interlocked.Read(ref pair.Value[0])
                })
                .ToArray();
        }

        private static void Prune(int hourTime)
        {
            // Exchange records the hour, so only the first call in each new hour scans the keys;
            // later calls in the same hour return at once.
            if (Interlocked.Exchange(ref _lastPrunedHour, hourTime) == hourTime)
            {
                return;
            }

            // Only keys strictly older than the hour 48 hours back are removed, so that hour and
            // the 48 hours after it (49 buckets in all) are kept.
            int oldest = ToHourTime(DateTime.UtcNow.AddHours(-HoursKept));
            foreach (var key in Counters.Keys.Where(k => k.HourTime < oldest).ToList())
            {
                long[] removed;
                Counters.TryRemove(key, out removed);
            }
        }

        private struct CounterKey : IEquatable<CounterKey>
        {
            public CounterKey(int hourTime, string tenantId, TenantCounterObject counterObject, string counterDetail)
            {
                HourTime = hourTime;
                TenantId = tenantId;
                CounterObject = counterObject;
                CounterDetail = counterDetail;
            }

            public int HourTime { get; }

            public string TenantId { get; }

            public TenantCounterObject CounterObject { get; }

            public string CounterDetail { get; }

            /// <summary>
            /// Tenant ids match ignoring case, but the detail text must match exactly.
            /// </summary>
            public bool Equals(CounterKey other)
            {
                return HourTime == other.HourTime && CounterObject == other.CounterObject
                    && string.Equals(TenantId, other.TenantId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(CounterDetail, other.CounterDetail, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is CounterKey && Equals((CounterKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = HourTime;
                    hash = (hash * 397) ^ (int)CounterObject;
                    // The tenant id is hashed with the same case-insensitive comparer that Equals
                    // uses, so keys that are equal always get the same hash.
                    hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(TenantId ?? string.Empty);
                    return (hash * 397) ^ (CounterDetail ?? string.Empty).GetHashCode();
                }
            }
        }
    }
}
