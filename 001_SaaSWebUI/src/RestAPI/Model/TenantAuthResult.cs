/*
 * Holds the outcome of a tenant sign-in: the login and tenant ids, the session key, the role and
 * the authentication status.
 */
using DataLayer.Security;

namespace SaaS.WebUI.RestAPI.Model
{
    public class TenantAuthResult
    {
        public string LoginId { get; set; }

        public string TenantId { get; set; }

        public string SessionKey { get; set; }

        public string Role { get; set; }

        public AuthenticationStatus AuthenticationStatus { get; set; }
    }
}
