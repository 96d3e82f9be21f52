// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.TokenUsage.
namespace IdentityServer3.Core.Models
{
	public enum TokenUsage
	{
		ReUse = 0,
		OneTimeOnly = 1
	}
}
