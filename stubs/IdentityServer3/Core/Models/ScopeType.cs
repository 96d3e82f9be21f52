// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.ScopeType.
namespace IdentityServer3.Core.Models
{
	public enum ScopeType
	{
		Identity = 0,
		Resource = 1
	}
}
