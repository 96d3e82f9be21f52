// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.ProfileDataRequestContext.
using System.Collections.Generic;
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class ProfileDataRequestContext
	{
		public ProfileDataRequestContext()
		{
			RequestedClaimTypes = new List<string>();
			IssuedClaims = new List<Claim>();
		}

		public ClaimsPrincipal Subject { get; set; }

		public Client Client { get; set; }

		public bool AllClaimsRequested { get; set; }

		public IEnumerable<string> RequestedClaimTypes { get; set; }

		public string Caller { get; set; }

		public IEnumerable<Claim> IssuedClaims { get; set; }
	}
}
