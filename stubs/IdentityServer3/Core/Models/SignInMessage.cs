// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.SignInMessage.
using System.Collections.Generic;

namespace IdentityServer3.Core.Models
{
	public class SignInMessage
	{
		public SignInMessage()
		{
			AcrValues = new List<string>();
		}

		public string ReturnUrl { get; set; }

		public string ClientId { get; set; }

		public string IdP { get; set; }

		public string Tenant { get; set; }

		public string LoginHint { get; set; }

		public string DisplayMode { get; set; }

		public string UiLocales { get; set; }

		public IEnumerable<string> AcrValues { get; set; }
	}
}
