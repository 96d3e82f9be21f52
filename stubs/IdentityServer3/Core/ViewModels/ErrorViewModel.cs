// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.ErrorViewModel.
namespace IdentityServer3.Core.ViewModels
{
	public class ErrorViewModel : CommonViewModel
	{
		public string ErrorMessage { get; set; }

		public string RequestId { get; set; }
	}
}
