/*
 * Splits cache keys into batches of at most the configured size. As an iterator, it reads the
 * configuration only when the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces;

namespace AppServer.CacheNotifications.ThrottlingStrategies.ResetRuntimeCacheStrategies
{
	public class ResetRuntimeCacheActionStrategiesFactory : IActionStrategiesFactory
	{
		private readonly IThrottlingConfiguration _throttlingConfiguration;

		public ResetRuntimeCacheActionStrategiesFactory(IThrottlingConfiguration throttlingConfiguration)
		{
			_throttlingConfiguration = throttlingConfiguration;
		}

		public IEnumerable<string[]> SplitParameters(string[] parameters)
		{
			var batchSize = _throttlingConfiguration?.ResetRuntimeCacheMaxBatchSize ?? 0;
			if (parameters == null || parameters.Length == 0)
			{
				yield break;
			}

			// A missing configuration, a size of zero or less, or a list no longer than the size
			// yields the original array as one batch.
			if (batchSize <= 0 || parameters.Length <= batchSize)
			{
				yield return parameters;
				yield break;
			}

			// For example, 1200 keys with size 500 give batches of 500, 500 and 200.
			for (var i = 0; i < parameters.Length; i += batchSize)
			{
				yield return parameters.Skip(i).Take(batchSize).ToArray();
			}
		}
	}
}
