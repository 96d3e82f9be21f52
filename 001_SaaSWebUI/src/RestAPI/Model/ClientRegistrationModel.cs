using System;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ClientRegistrationModel
    {
        public string RecId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public bool? IsOnPremise { get; set; }
        public string DeviceCode { get; set; }
        public string UserCode { get; set; }
        public string VerificationUrl { get; set; }
        public string ClientRegistrationUrl { get; set; }
        public string Scope { get; set; }
        public string JWTGrantType { get; set; }
        public string RefreshTokenGrantType { get; set; }
        public DateTime? RefreshTokenCreationTime { get; set; }
        public string Name { get; set; }
        public string JWT { get; set; }
        public string RefreshToken { get; set; }
        public string TenantId { get; set; }
        public string Error { get; set; }
    }
}
