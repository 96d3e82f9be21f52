/*
 * Shape of a token reply: access and refresh tokens, token type, an integer expires_in, or error
 * text.
 */
namespace BrideRa.Integration.Adapter.UnoServiceAccessToken
{
    public class NeuronsAccessTokenResponse
    {
        public string access_token { get; set; }

        public string refresh_token { get; set; }

        public string token_type { get; set; }

        public int expires_in { get; set; }

        public string error { get; set; }
    }
}
