/*
 * Sets process-wide JsonConvert.DefaultSettings once, and the lock makes repeated or concurrent
 * Init calls do nothing more. JsonSerializer.Create, as JsonObject uses it, ignores these
 * defaults.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace JsonReadWrite
{
	public static class ServiceManagerJsonSettings
	{
		private static readonly object Sync = new object();
		private static bool _initialized;

		public static void Init()
		{
			lock (Sync)
			{
				if (_initialized)
				{
					return;
				}

				JsonConvert.DefaultSettings = () => new JsonSerializerSettings
				{
					Culture = CultureInfo.InvariantCulture,
					DateTimeZoneHandling = DateTimeZoneHandling.Utc,
					ReferenceLoopHandling = ReferenceLoopHandling.Ignore
				};
				_initialized = true;
			}
		}
	}
}
