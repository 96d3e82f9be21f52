/*
 * Plain data holder for an OAuth-style client registration: client credentials, device and user
 * codes, URLs, scope, grant type names, the issued JWT and refresh token, and an error text, with
 * no behaviour of its own.
 */
using System;
using DataLayer;
using SaaS.WebUI;
using ServiceManager.DataLayer;
using ServiceManager.Logging;
using System.Web.Script.Serialization;

namespace SaaS.WebUI.Services
{
    public class ClientRegistration
    {
        public string RecId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public Boolean? IsOnPremise { get; set; }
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
        public string error { get; set; }
    }
}
