/*
 * Read-only settings for cache-reset calls: timeout, attempts per batch, batch size and a test API
 * switch.
 */
namespace AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces
{
	public interface IThrottlingConfiguration
	{
		int ResetRuntimeCacheExpectedTimeout { get; }

		int ResetRuntimeCacheMaxAttempts { get; }

		int ResetRuntimeCacheMaxBatchSize { get; }

		bool AllowTestCacheResetRuntimeApi { get; }
	}
}
