// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.CommonViewModel.
namespace IdentityServer3.Core.ViewModels
{
	public class CommonViewModel
	{
		public string SiteUrl { get; set; }

		public string SiteName { get; set; }

		public string CurrentUser { get; set; }

		public string LogoutUrl { get; set; }

		public object Custom { get; set; }
	}
}
