// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.LocalAuthenticationContext.
namespace IdentityServer3.Core.Models
{
	public class LocalAuthenticationContext
	{
		public string UserName { get; set; }

		public string Password { get; set; }

		public SignInMessage SignInMessage { get; set; }

		public AuthenticateResult AuthenticateResult { get; set; }
	}
}
