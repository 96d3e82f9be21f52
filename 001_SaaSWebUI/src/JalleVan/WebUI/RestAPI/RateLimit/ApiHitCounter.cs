/*
 * Keeps an in-memory, per-key count of API calls in a process-wide singleton and wipes all counts
 * on a repeating interval read from RestRateLimitConfigration. ApiRateLimitDecision reads the
 * counts and ValidationFilter increments them. Nothing is persisted, so every key restarts at zero
 * after each purge.
 */
using JalleVan.Shared.Configuration;
using JalleVan.Shared.Extensions;
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using IRestRateLimitConfigration = SaaS.WebUI.RestAPI.RateLimit.IRestRateLimitConfigration;
using StaticConfigurationManagerWrapper = SaaS.Shared.Configuration.StaticConfigurationManagerWrapper;

namespace JalleVan.WebUI.RestAPI.RateLimit
{
    public class ApiHitCounter
    {
        private static readonly Lazy<ApiHitCounter> lazy = new Lazy<ApiHitCounter>(() => new ApiHitCounter());

        private readonly IRestRateLimitConfigration _restRateLimitConfigration = new RestRateLimitConfigration(new StaticConfigurationManagerWrapper());

        ConcurrentDictionary<string, int> ApiRateCounterDict = new ConcurrentDictionary<string, int>();

        public static ApiHitCounter Instance => lazy.Value;

        private ApiHitCounter()
        {
            StartCounterPurgeTimer();
        }

        internal void StartCounterPurgeTimer()
        {
            // A one-shot timer; its callback clears the counts and calls this method again, so the
            // window repeats and the interval setting is reread on each cycle. With a setting of
            // 60, counts are wiped every 60 seconds.
            Observable.Timer(TimeSpan.FromSeconds(_restRateLimitConfigration.ResetAllowedApiCountDuration)).Subscribe(x => ClearAllCountersCallBack());
        }
        internal int GetCount(string key)
        {
            int value;

            // An unknown key leaves value at 0, so a new session starts uncounted.
            ApiRateCounterDict.TryGetValue(key, out value);

            return value;
        }

        internal void Increment(string key)
        {
            // Atomic per key: stores 1 for a new key, otherwise adds one to the stored count.
            ApiRateCounterDict.AddOrUpdate(key,
                    1,
                    (k, v) => v + 1);
        }

        internal void ClearAllCountersCallBack()
        {
            ApiRateCounterDict.Clear();
            StartCounterPurgeTimer();
        }

        public int GetAllowedApiCountPerUser()
        {
            return _restRateLimitConfigration.AllowedApiCountPerUser;
        }
        public bool GetEnableApiRateLimit()
        {
            return _restRateLimitConfigration.EnableApiRateLimit;
        }

        public int GetResetAllowedApiCountDuration()
        {
            return _restRateLimitConfigration.ResetAllowedApiCountDuration;
        }
    }
}
