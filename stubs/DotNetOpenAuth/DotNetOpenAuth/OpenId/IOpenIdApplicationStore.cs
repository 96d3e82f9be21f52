// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.IOpenIdApplicationStore.
namespace DotNetOpenAuth.OpenId
{
	public interface IOpenIdApplicationStore
	{
	}
}
