// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.AuthorizationCode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class AuthorizationCode : ITokenMetadata
	{
		public AuthorizationCode()
		{
			CreationTime = DateTimeOffset.UtcNow;
			RequestedScopes = new List<Scope>();
		}

		public DateTimeOffset CreationTime { get; set; }

		public Client Client { get; set; }

		public ClaimsPrincipal Subject { get; set; }

		public bool IsOpenId { get; set; }

		public IEnumerable<Scope> RequestedScopes { get; set; }

		public string RedirectUri { get; set; }

		public string Nonce { get; set; }

		public bool WasConsentShown { get; set; }

		public string SessionId { get; set; }

		public string CodeChallenge { get; set; }

		public string CodeChallengeMethod { get; set; }

		public string ClientId
		{
			get { return Client == null ? null : Client.ClientId; }
		}

		public string SubjectId
		{
			get
			{
				var claim = Subject == null ? null : Subject.FindFirst("sub");
				return claim == null ? null : claim.Value;
			}
		}

		public IEnumerable<string> Scopes
		{
			get { return RequestedScopes == null ? Enumerable.Empty<string>() : RequestedScopes.Select(s => s.Name); }
		}
	}
}
