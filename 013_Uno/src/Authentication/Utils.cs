/*
 * Helpers that read the caller's identity and claims from an OWIN context. Each takes a throwError
 * flag that chooses between throwing and returning null when the value is missing.
 */
using System;
using System.Security.Claims;
using Microsoft.Owin;

namespace Uno.Authentication
{
    public static class Utils
    {
        public static ClaimsIdentity GetAuthenticatedIdentity(IOwinContext context, bool throwError)
        {
            var identity = context?.Authentication?.User?.Identity as ClaimsIdentity;
            // A null context, Authentication or User, a non-claims identity, or an unauthenticated
            // identity all count as no identity.
            if (identity == null || !identity.IsAuthenticated)
            {
                if (throwError)
                {
                    throw new UnauthorizedAccessException("The request has no authenticated identity.");
                }
                return null;
            }
            return identity;
        }

        public static string GetClaimValue(ClaimsIdentity identity, string claimType, bool throwError)
        {
            // A null identity or an absent claim yields null; when several claims share the type,
            // the first one's value is returned.
            string value = identity?.FindFirst(claimType)?.Value;
            if (value == null && throwError)
            {
                throw new InvalidOperationException("Claim '" + claimType + "' is missing.");
            }
            return value;
        }
    }
}
