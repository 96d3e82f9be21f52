// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IClaimsProvider.
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	/// <summary>
	/// IdentityServer3's methods also take the validated request; these omit it.
	/// </summary>
	public interface IClaimsProvider
	{
		Task<IEnumerable<Claim>> GetIdentityTokenClaimsAsync(ClaimsPrincipal subject, Client client, IEnumerable<Scope> scopes, bool includeAllIdentityClaims);

		Task<IEnumerable<Claim>> GetAccessTokenClaimsAsync(ClaimsPrincipal subject, Client client, IEnumerable<Scope> scopes);
	}
}
