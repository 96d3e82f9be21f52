/*
 * Login request fields: tenant, user name, password and role.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class AuthReqLoginModel
    {
        public string Tenant { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Role { get; set; }
    }
}
