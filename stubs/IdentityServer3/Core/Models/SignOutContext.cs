// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.SignOutContext.
using System.Security.Claims;

namespace IdentityServer3.Core.Models
{
	public class SignOutContext
	{
		public ClaimsPrincipal Subject { get; set; }

		public string ClientId { get; set; }
	}
}
