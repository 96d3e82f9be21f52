/*
 * Splits reset keys into batches; each batch is passed to one call.
 */
using System.Collections.Generic;

namespace AppServer.CacheNotifications
{
	public interface IActionStrategiesFactory
	{
		IEnumerable<string[]> SplitParameters(string[] parameters);
	}
}
