// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Events.EventConstants.
namespace IdentityServer3.Core.Events
{
	public static class EventConstants
	{
		public const string Category = "Authentication";
	}
}
