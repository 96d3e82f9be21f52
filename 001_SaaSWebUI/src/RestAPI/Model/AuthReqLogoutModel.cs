/*
 * Logout request carrying only the tenant.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class AuthReqLogoutModel
    {
        public string Tenant { get; set; }
    }
}
