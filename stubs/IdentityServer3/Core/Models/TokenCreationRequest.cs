// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.TokenCreationRequest.
using System.Collections.Generic;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class TokenCreationRequest
	{
		public ClaimsPrincipal Subject { get; set; }

		public Client Client { get; set; }

		public IEnumerable<Scope> Scopes { get; set; }

		public bool IncludeAllIdentityClaims { get; set; }

		public string AccessTokenToHash { get; set; }

		public string AuthorizationCodeToHash { get; set; }

		public string Nonce { get; set; }
	}
}
