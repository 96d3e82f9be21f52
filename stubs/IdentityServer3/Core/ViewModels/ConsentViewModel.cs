// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.ConsentViewModel.
namespace IdentityServer3.Core.ViewModels
{
	/// <summary>
	/// Lacks IdentityServer3's IdentityScopes and ResourceScopes lists.
	/// </summary>
	public class ConsentViewModel : ErrorViewModel
	{
		public string LoginWithDifferentAccountUrl { get; set; }

		public string ConsentUrl { get; set; }

		public AntiForgeryTokenViewModel AntiForgery { get; set; }

		public string ClientName { get; set; }

		public string ClientUrl { get; set; }

		public string ClientLogoUrl { get; set; }

		public bool AllowRememberConsent { get; set; }

		public bool RememberConsent { get; set; }
	}
}
