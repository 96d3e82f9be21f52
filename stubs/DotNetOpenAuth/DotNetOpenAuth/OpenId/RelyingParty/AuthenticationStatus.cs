// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.AuthenticationStatus.
namespace DotNetOpenAuth.OpenId.RelyingParty
{
	public enum AuthenticationStatus
	{
		Canceled,
		Failed,
		SetupRequired,
		Authenticated,
		ExtensionsOnly
	}
}
