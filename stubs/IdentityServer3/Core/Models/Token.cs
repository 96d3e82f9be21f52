// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.Token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class Token : ITokenMetadata
	{
		public Token()
			: this("access_token")
		{
		}

		public Token(string tokenType)
		{
			Type = tokenType;
			Version = 3;
			CreationTime = DateTimeOffset.UtcNow;
			Claims = new List<Claim>();
		}

		public string Audience { get; set; }

		public string Issuer { get; set; }

		public DateTimeOffset CreationTime { get; set; }

		public int Lifetime { get; set; }

		public string Type { get; set; }

		public Client Client { get; set; }

		public List<Claim> Claims { get; set; }

		public int Version { get; set; }

		public string ClientId
		{
			get { return Client == null ? null : Client.ClientId; }
		}

		public string SubjectId
		{
			get
			{
				var claim = Claims.FirstOrDefault(c => c.Type == "sub");
				return claim == null ? null : claim.Value;
			}
		}

		public IEnumerable<string> Scopes
		{
			get { return Claims.Where(c => c.Type == "scope").Select(c => c.Value); }
		}
	}
}
