/*
 * Per-host admission: TryEnter claims a slot or refuses it, Exit releases it, and the settings
 * travel along.
 */
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces;

namespace AppServer.CacheNotifications.ThrottlingStrategies
{
	public interface IThrottlingContainer
	{
		IThrottlingConfiguration ThrottlingConfiguration { get; }

		bool TryEnter(string host);

		void Exit(string host);
	}
}
