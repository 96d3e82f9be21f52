// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Constants.
namespace IdentityServer3.Core
{
	public static class Constants
	{
		public const string BuiltInIdentityProvider = "idsrv";

		public const string PrimaryAuthenticationType = "idsrv";

		public const string IdentityServerBaseUrlKey = "idsrv:IdentityServerBaseUrl";

		public const string IdentityServerHostKey = "idsrv:IdentityServerHost";

		public const string SignInMessageKey = "idsrv:SignInMessage";
	}
}
