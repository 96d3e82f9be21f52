// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Configuration.Hosting.HostingConstants.
namespace IdentityServer3.Core.Configuration.Hosting
{
	public static class HostingConstants
	{
		public const string OwinEnvironmentKey = "idsrv:environment";
	}
}
