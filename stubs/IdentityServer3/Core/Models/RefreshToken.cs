// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.RefreshToken.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class RefreshToken : ITokenMetadata
	{
		public RefreshToken()
		{
			Version = 3;
			CreationTime = DateTimeOffset.UtcNow;
		}

		public DateTimeOffset CreationTime { get; set; }

		public int LifeTime { get; set; }

		public Token AccessToken { get; set; }

		public ClaimsPrincipal Subject { get; set; }

		public int Version { get; set; }

		public string ClientId
		{
			get { return AccessToken == null ? null : AccessToken.ClientId; }
		}

		public string SubjectId
		{
			get { return AccessToken == null ? null : AccessToken.SubjectId; }
		}

		public IEnumerable<string> Scopes
		{
			get { return AccessToken == null ? Enumerable.Empty<string>() : AccessToken.Scopes; }
		}
	}
}
