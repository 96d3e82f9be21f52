// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.LogoutViewModel.
namespace IdentityServer3.Core.ViewModels
{
	public class LogoutViewModel : CommonViewModel
	{
		public AntiForgeryTokenViewModel AntiForgery { get; set; }

		public string ClientName { get; set; }
	}
}
