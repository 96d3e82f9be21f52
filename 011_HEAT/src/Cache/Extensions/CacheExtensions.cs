/*
 * Convenience Insert overloads that turn a time span or an end time into a cache configuration.
 */
using System;
using HEAT.Cache.Configuration;
using HEAT.Cache.Contract;

namespace HEAT.Cache.Extensions
{
	public static class CacheExtensions
	{
		public static void Insert<T>(this ICache cache, string key, T value, TimeSpan expiration, bool slidingExpiration = false)
		{
			if (cache == null)
			{
				throw new ArgumentNullException(nameof(cache));
			}

			cache.Insert(key, value, new DefaultCacheConfiguration(expiration, slidingExpiration));
		}

		public static void Insert<T>(this ICache cache, string key, T value, DateTime absoluteExpiration)
		{
			// This is the time left until the end time, clamped at zero. An end ten minutes ahead
			// gives a ten-minute, non-sliding expiration, and a null cache is rejected by the
			// overload called here.
			var expiration = absoluteExpiration.ToUniversalTime() - DateTime.UtcNow;
			cache.Insert(key, value, expiration < TimeSpan.Zero ? TimeSpan.Zero : expiration);
		}
	}
}
