/*
 * Reads cache-reset throttling settings once, from application settings, at construction. Missing,
 * non-numeric, zero or negative numbers fall back to the defaults 10000, 3 and 500.
 */
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces;
using SaaS.Shared.Configuration;

namespace AppServer.CacheNotifications.ThrottlingStrategies.Configuration
{
	public class ThrottlingConfiguration : IThrottlingConfiguration
	{
		private const int DefaultExpectedTimeout = 10000;
		private const int DefaultMaxAttempts = 3;
		private const int DefaultMaxBatchSize = 500;

		public ThrottlingConfiguration(IConfigurationManager configurationManager)
		{
			var settings = configurationManager.AppSettings;
			ResetRuntimeCacheExpectedTimeout = GetInt(settings["ResetRuntimeCacheExpectedTimeout"], DefaultExpectedTimeout);
			ResetRuntimeCacheMaxAttempts = GetInt(settings["ResetRuntimeCacheMaxAttempts"], DefaultMaxAttempts);
			ResetRuntimeCacheMaxBatchSize = GetInt(settings["ResetRuntimeCacheMaxBatchSize"], DefaultMaxBatchSize);
			// Only the text "true", in any case, enables the flag; anything else, including a
			// missing value, gives false.
			AllowTestCacheResetRuntimeApi = string.Equals(settings["AllowTestCacheResetRuntimeApi"], "true", System.StringComparison.OrdinalIgnoreCase);
		}

		public int ResetRuntimeCacheExpectedTimeout { get; }

		public int ResetRuntimeCacheMaxAttempts { get; }

		public int ResetRuntimeCacheMaxBatchSize { get; }

		public bool AllowTestCacheResetRuntimeApi { get; }

		private static int GetInt(string value, int defaultValue)
		{
			// For max attempts, "0" or "abc" yields the default 3, while "7" yields 7.
			return int.TryParse(value, out var result) && result > 0 ? result : defaultValue;
		}
	}
}
