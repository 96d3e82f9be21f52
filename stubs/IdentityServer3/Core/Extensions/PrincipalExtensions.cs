// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Extensions.PrincipalExtensions.
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace IdentityServer3.Core.Extensions
{
	public static class PrincipalExtensions
	{
		public static string GetSubjectId(this IPrincipal principal)
		{
			var identity = principal == null ? null : principal.Identity as ClaimsIdentity;
			var claim = identity == null ? null : identity.FindFirst("sub");
			if (claim == null)
			{
				throw new InvalidOperationException("sub claim is missing");
			}

			return claim.Value;
		}
	}
}
