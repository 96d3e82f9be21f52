namespace SaaS.WebUI.RestAPI.Model
{
    public class PatchTokenResponseDTO
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public int Tokenexpiryduration { get; set; }
        public string Error { get; set; }
        public string StatusCode { get; set; }
    }
}
