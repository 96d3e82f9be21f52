// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Validation.ValidatedAuthorizeRequest.
using System.Collections.Generic;
using System.Security.Claims;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Validation
{
	/// <summary>
	/// IdentityServer3's derives from ValidatedRequest, with many more fields.
	/// </summary>
	public class ValidatedAuthorizeRequest
	{
		public Client Client { get; set; }

		public ClaimsPrincipal Subject { get; set; }

		public string ClientId { get; set; }

		public string RedirectUri { get; set; }

		public string ResponseType { get; set; }

		public string State { get; set; }

		public IEnumerable<string> RequestedScopes { get; set; }
	}
}
