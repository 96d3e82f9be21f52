/*
 * Authentication request with user credentials and the target tenant id.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class AuthRequestDto
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string IsmTenantId { get; set; }
    }
}
