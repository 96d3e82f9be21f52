/*
 * Forwards a cache name string from the shared notification cache class; it is read again on each
 * access.
 */
namespace SaaS.WebUI.src
{
	public static class FRSNotificationCache
	{
		public static string FRSNOTIFICATIONCACHE => BRADALINNotificationCache.FRSNOTIFICATIONCACHE;
	}
}
