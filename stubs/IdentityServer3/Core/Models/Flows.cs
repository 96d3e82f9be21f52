// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.Flows.
namespace IdentityServer3.Core.Models
{
	public enum Flows
	{
		AuthorizationCode,
		Implicit,
		Hybrid,
		ClientCredentials,
		ResourceOwner,
		Custom,
		AuthorizationCodeWithProofKey,
		HybridWithProofKey
	}
}
