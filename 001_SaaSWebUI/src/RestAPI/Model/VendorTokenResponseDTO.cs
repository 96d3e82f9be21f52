/*
 * Maps a token endpoint's JSON reply, whose snake_case OAuth 2.0 member names bind to the
 * properties below; StatusCode binds by its own name.
 */
using Newtonsoft.Json;

namespace SaaS.WebUI.RestAPI.Model
{
    public class VendorTokenResponseDTO
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// The token's lifetime in seconds, as OAuth 2.0 defines expires_in.
        /// </summary>
        [JsonProperty("expires_in")]
        public int TokenExpiryDuration { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        public string StatusCode { get; set; }
    }
}
