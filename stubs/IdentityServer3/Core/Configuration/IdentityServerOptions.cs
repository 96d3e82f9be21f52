// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Configuration.IdentityServerOptions.
namespace IdentityServer3.Core.Configuration
{
	public class IdentityServerOptions
	{
		public IdentityServerOptions()
		{
			SiteName = "IdentityServer3";
			RequireSsl = true;
			AuthenticationOptions = new AuthenticationOptions();
		}

		public string SiteName { get; set; }

		public string IssuerUri { get; set; }

		public bool RequireSsl { get; set; }

		public IdentityServerServiceFactory Factory { get; set; }

		public AuthenticationOptions AuthenticationOptions { get; set; }
	}
}
