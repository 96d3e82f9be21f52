// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.LoginViewModel.
using System.Collections.Generic;

namespace IdentityServer3.Core.ViewModels
{
	/// <summary>
	/// Plain settable login page properties with no checks or logic.
	/// </summary>
	public class LoginViewModel : ErrorViewModel
	{
		public string LoginUrl { get; set; }

		public AntiForgeryTokenViewModel AntiForgery { get; set; }

		public bool AllowRememberMe { get; set; }

		public bool RememberMe { get; set; }

		public string Username { get; set; }

		public IEnumerable<LoginPageLink> ExternalProviders { get; set; }

		public IEnumerable<LoginPageLink> AdditionalLinks { get; set; }

		public string ClientName { get; set; }

		public string ClientUrl { get; set; }

		public string ClientLogoUrl { get; set; }
	}
}
