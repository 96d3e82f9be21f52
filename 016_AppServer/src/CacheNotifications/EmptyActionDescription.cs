/*
 * Text logged for a reset without keys; ToString returns Description.
 */
namespace AppServer.CacheNotifications
{
	public class EmptyActionDescription
	{
		public string Description { get; set; } = "No cache keys to reset.";

		public override string ToString()
		{
			return Description;
		}
	}
}
