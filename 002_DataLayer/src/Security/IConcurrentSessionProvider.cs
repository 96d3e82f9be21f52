/*
 * Supplies the concurrent-session limits as a ConcurrentSessionConfiguration.
 */
namespace DataLayer.Security
{
	public interface IConcurrentSessionProvider
	{
		ConcurrentSessionConfiguration GetConfiguration();
	}
}
