// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.Consent.
using System.Collections.Generic;

namespace IdentityServer3.Core.Models
{
	public class Consent
	{
		public string Subject { get; set; }

		public string ClientId { get; set; }

		public IEnumerable<string> Scopes { get; set; }
	}
}
