/*
 * Client id and secret pair returned by OwinStartupHelper.GetIdentityAuthConfig.
 */
namespace HEAT.ServiceHelpers.Security
{
	public class IdentityAuthConfig
	{
		public string ClientId { get; set; }

		public string Secret { get; set; }
	}
}
