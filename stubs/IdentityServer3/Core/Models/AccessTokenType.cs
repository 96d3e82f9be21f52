// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.AccessTokenType.
namespace IdentityServer3.Core.Models
{
	public enum AccessTokenType
	{
		Jwt = 0,
		Reference = 1
	}
}
