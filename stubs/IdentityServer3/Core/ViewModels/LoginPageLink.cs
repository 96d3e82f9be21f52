// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.LoginPageLink.
namespace IdentityServer3.Core.ViewModels
{
	public class LoginPageLink
	{
		public string Type { get; set; }

		public string Text { get; set; }

		public string Href { get; set; }
	}
}
