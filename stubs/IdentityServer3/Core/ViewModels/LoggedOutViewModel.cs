// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.ViewModels.LoggedOutViewModel.
using System.Collections.Generic;

namespace IdentityServer3.Core.ViewModels
{
	public class LoggedOutViewModel : CommonViewModel
	{
		public IEnumerable<string> IFrameUrls { get; set; }

		public string ClientName { get; set; }

		public string RedirectUrl { get; set; }

		public bool AutoRedirect { get; set; }

		public int AutoRedirectDelay { get; set; }
	}
}
