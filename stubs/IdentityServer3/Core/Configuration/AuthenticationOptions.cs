// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Configuration.AuthenticationOptions.
namespace IdentityServer3.Core.Configuration
{
	public class AuthenticationOptions
	{
		public AuthenticationOptions()
		{
			EnableLocalLogin = true;
			EnableSignOutPrompt = true;
			EnablePostSignOutAutoRedirect = false;
			RememberLastUsername = false;
		}

		public bool EnableLocalLogin { get; set; }

		public bool EnableSignOutPrompt { get; set; }

		public bool EnablePostSignOutAutoRedirect { get; set; }

		public bool RememberLastUsername { get; set; }
	}
}
