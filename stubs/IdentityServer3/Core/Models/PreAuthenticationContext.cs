// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.PreAuthenticationContext.
namespace IdentityServer3.Core.Models
{
	public class PreAuthenticationContext
	{
		public SignInMessage SignInMessage { get; set; }

		public AuthenticateResult AuthenticateResult { get; set; }
	}
}
