// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.TokenExpiration.
namespace IdentityServer3.Core.Models
{
	public enum TokenExpiration
	{
		Sliding = 0,
		Absolute = 1
	}
}
