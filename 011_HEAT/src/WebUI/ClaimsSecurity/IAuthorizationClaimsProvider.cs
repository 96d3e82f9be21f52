/*
 * Derives authorization claims from authentication claims and compares claim values; the
 * comparison returns bool?, so it can answer neither true nor false.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace HEAT.WebUI.ClaimsSecurity
{
    public interface IAuthorizationClaimsProvider
    {
        IEnumerable<Claim> GetAuthorizationClaims(IEnumerable<Claim> authenticationClaims);

        IEnumerable<string> GetSupportedClaimTypes();

        bool? CompareClaimValues(string claimType, string claimValue, string checkedValue);
    }
}
