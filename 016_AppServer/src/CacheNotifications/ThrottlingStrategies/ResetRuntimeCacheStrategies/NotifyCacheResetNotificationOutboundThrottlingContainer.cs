/*
 * Limits concurrent outgoing cache-reset requests to four per host. Counts are kept in a
 * concurrent dictionary with case-insensitive host keys. Each successful TryEnter needs a matching
 * Exit. Counts live as long as the container, and Instance shares one container across the
 * process.
 */
using System;
using System.Collections.Concurrent;
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration;
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces;
using SaaS.Shared.Configuration;

namespace AppServer.CacheNotifications.ThrottlingStrategies.ResetRuntimeCacheStrategies
{
	public sealed class NotifyCacheResetNotificationOutboundThrottlingContainer : IThrottlingContainer
	{
		private const int MaxConcurrentRequestsPerHost = 4;

		/// <summary>
		/// Built on first access, with settings read through the static configuration manager
		/// wrapper.
		/// </summary>
		private static readonly Lazy<NotifyCacheResetNotificationOutboundThrottlingContainer> _instance =
			new Lazy<NotifyCacheResetNotificationOutboundThrottlingContainer>(() =>
				new NotifyCacheResetNotificationOutboundThrottlingContainer(new ThrottlingConfiguration(new StaticConfigurationManagerWrapper())));

		private readonly ConcurrentDictionary<string, int> _activeRequests = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public NotifyCacheResetNotificationOutboundThrottlingContainer(IThrottlingConfiguration throttlingConfiguration)
		{
			ThrottlingConfiguration = throttlingConfiguration;
		}

		public static NotifyCacheResetNotificationOutboundThrottlingContainer Instance => _instance.Value;

		public IThrottlingConfiguration ThrottlingConfiguration { get; }

		public bool TryEnter(string host)
		{
			while (true)
			{
				// Lock-free compare-and-swap loop: read the count and refuse at four. A count of 3
				// becomes 4 and succeeds, while a count of 4 returns false.
				var current = _activeRequests.GetOrAdd(host, 0);
				if (current >= MaxConcurrentRequestsPerHost)
				{
					return false;
				}

				// This fails only when another thread changed the count since it was read, and the
				// loop then reads it again.
				if (_activeRequests.TryUpdate(host, current + 1, current))
				{
					return true;
				}
			}
		}

		public void Exit(string host)
		{
			// An unknown host is added with 0, and counts never drop below zero, so an extra Exit
			// is absorbed.
			_activeRequests.AddOrUpdate(host, 0, (key, current) => current > 0 ? current - 1 : 0);
		}
	}
}
