// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.AntiForgeryTokenViewModel.
namespace IdentityServer3.Core.ViewModels
{
	public class AntiForgeryTokenViewModel
	{
		public string Name { get; set; }

		public string Value { get; set; }
	}
}
