/*
 * Carries a client id, client secret and token URL as plain strings.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class TokenCreationRequestModel
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TokenUrl { get; set; }
    }
}
