// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.Default.DefaultClaimsProvider, the claims of a token: the subject's sub, idp, amr and auth_time, the client and the scopes; an identity token also the user service's profile claims of its identity scopes.
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services.Default
{
	public class DefaultClaimsProvider : IClaimsProvider
	{
		private static readonly string[] SubjectClaimTypes = { "sub", "idp", "amr", "auth_time" };
		private readonly IUserService _users;

		public DefaultClaimsProvider(IUserService users)
		{
			_users = users;
		}

		public virtual async Task<IEnumerable<Claim>> GetIdentityTokenClaimsAsync(ClaimsPrincipal subject, Client client, IEnumerable<Scope> scopes, bool includeAllIdentityClaims)
		{
			var claims = SubjectClaims(subject).ToList();
			// The includeAllIdentityClaims flag and each claim's AlwaysIncludeInIdToken are
			// ignored here. Every claim of every identity scope is requested, whatever
			// IdentityServer3 would narrow.
			var types = (scopes ?? Enumerable.Empty<Scope>()).Where(s => s.Type == ScopeType.Identity).SelectMany(s => s.Claims.Select(c => c.Name)).ToList();
			if (subject != null && types.Count > 0)
			{
				var context = new ProfileDataRequestContext { Subject = subject, Client = client, RequestedClaimTypes = types, Caller = "ClaimsProviderIdentityToken" };
				await _users.GetProfileDataAsync(context);
				claims.AddRange((context.IssuedClaims ?? Enumerable.Empty<Claim>()).Where(c => !SubjectClaimTypes.Contains(c.Type)));
			}
			return claims;
		}

		public virtual Task<IEnumerable<Claim>> GetAccessTokenClaimsAsync(ClaimsPrincipal subject, Client client, IEnumerable<Scope> scopes)
		{
			// Unlike IdentityServer3, this adds no client claims from Client.Claims or
			// PrefixClientClaims, and asks the user service for no profile claims of resource
			// scopes.
			var claims = new List<Claim> { new Claim("client_id", client.ClientId) };
			claims.AddRange((scopes ?? Enumerable.Empty<Scope>()).Select(s => new Claim("scope", s.Name)));
			claims.AddRange(SubjectClaims(subject));
			return Task.FromResult<IEnumerable<Claim>>(claims);
		}

		private static IEnumerable<Claim> SubjectClaims(ClaimsPrincipal subject)
		{
			return subject == null ? Enumerable.Empty<Claim>() : subject.Claims.Where(c => SubjectClaimTypes.Contains(c.Type)).Select(c => new Claim(c.Type, c.Value));
		}
	}
}
