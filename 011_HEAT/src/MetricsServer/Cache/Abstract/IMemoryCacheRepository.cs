/*
 * Contract for a keyed object cache: read, remove, and store with an expiration.
 */
namespace HEAT.MetricsServer.Cache.Abstract
{
	public interface IMemoryCacheRepository
	{
		object Get(string key);

		void Set(string key, object value, System.TimeSpan expiration);

		void Remove(string key);
	}
}
