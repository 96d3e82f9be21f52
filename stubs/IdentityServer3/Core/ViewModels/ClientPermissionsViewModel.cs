// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.ClientPermissionsViewModel.
namespace IdentityServer3.Core.ViewModels
{
	public class ClientPermissionsViewModel : ErrorViewModel
	{
		public string RevokePermissionUrl { get; set; }

		public AntiForgeryTokenViewModel AntiForgery { get; set; }
	}
}
