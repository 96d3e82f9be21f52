// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.SignOutMessage.
namespace IdentityServer3.Core.Models
{
	public class SignOutMessage
	{
		public string ReturnUrl { get; set; }

		public string ClientId { get; set; }

		public string State { get; set; }
	}
}
