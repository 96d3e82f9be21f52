using System;
using System.Web;
using Microsoft.AspNetCore.Http;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;

using SaaS.WebUI;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Utils;
using DataLayer.Security.Sso;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.Legacy.Authentication.Sso.Oidc
{
    public class OidcProvider: ISsoAuthenticationProvider
    {
        #region IAuthenticationProvider Members
        /// <summary>
        /// Construct the authentication URL and return it.
        /// </summary>
        /// <param name="providerInfo">Provider Info</param>
        /// <param name="logger">The SsoLogger instance to use for writing out</param>
        /// <param name="context">The HttpContext for the current request</param>
        /// <returns></returns>
        public string RedirectToProviderPage(SsoProviderRecord providerInfo, SsoLoginParameters p, string relayState, ISsoLogger logger, HttpContext context)
        {
            var provider = (OidcProviderRecord) providerInfo;
            logger.LogDebug("Authentication request", "{0}", p.ToQueryString());
            string url = providerInfo.Url;

            if (p.IsSessionRenewal)
            {
                logger.LogDebug("Authentication request", "Session Renewal");
            }
            else
            {
                logger.LogDebug("Authentication request", "Regular Log-in");
            }

            string serverUrl = UrlResolver.ResolveServerUrl(context.Request, SsoAuthenticationConfiguration.OidcAuthResultHandler);
            string nonceGuid = Guid.NewGuid().ToString("N");

            var uri = new Uri(provider.Url);
            string queryString;
            // YAHOO!
            if (uri.Host == Yahoo_Domain)
                queryString = $"client_id={provider.OIDCClientId}&response_type=code&scope=openid%20email%20profile&redirect_uri={serverUrl}&openid.realm={provider.OIDCRealm}&nonce={nonceGuid}";
            else
                queryString = $"client_id={provider.OIDCClientId}&response_type=code&scope=openid%20email%20profile&redirect_uri={serverUrl}&state={relayState}&openid.realm={provider.OIDCRealm}&hd={provider.OIDCHostedDomain}&acr_values={HttpUtility.HtmlEncode(AcrValues)}&nonce={nonceGuid}";

            logger.LogDebug("Authentication request", queryString.Replace("&", "&\r\n"));

            string newUrl = String.Format("{0}?{1}", url, queryString);
            
            logger.LogDebug("Redirecting to URL: ", newUrl);

            return newUrl;
        }

        /// <summary>
        /// The Redirect URL for OIDC is always a GET even with a POST call back.
        /// </summary>
        /// <returns>The sso logout redirect URL request</returns>
        public string GetLogoutUrl(string ssoLoginId, string providerName, SsoProviderRecord providerInfo, string sessionIndex,
            string appId, HttpContext context)
        {
            var provider = (OidcProviderRecord) providerInfo;
            string url = providerInfo.LogoutUrl ;
            if (String.IsNullOrEmpty(provider.OIDCClientSecret))
            {
                string applicationPath = context.Items[ContextConstApplicationPath] as string ?? UrlResolver.ResolveUrl(context.Request, "~/");
                string serverUrl = UrlResolver.ResolveServerUrl(context.Request, applicationPath);

                OidcAuthState oidcAuthState = CommonUtils.GetOidcAuthStateCookie(context, null);
                if (oidcAuthState != null)
                {
                    url = url + "?id_token_hint=" + oidcAuthState.IdToken;
                    url = url + "&post_logout_redirect_uri=" + serverUrl;
                    url = url + "&state=" + oidcAuthState.RelayState;
                    
                    CommonUtils.RemoveOidcAuthStateCookie(context, applicationPath);
                }
            }

            return url;
        }

        #endregion

        #region Private Members
        public static readonly OidcProvider Instance = new OidcProvider();
        private OidcProvider()
        {

        }
        private OidcProvider(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

       /// <summary>
        ///  Parameter for the OIDC provider
       /// </summary>
        public const string AcrValues = "http://idmanagement.gov/ns/assurance/loa/1";
        private readonly IHttpContextAccessor _httpContextAccessor;
        public const string ContextConstApplicationPath = "AppPath";
       
        /// <summary>
        /// Used to handle JWT creation.
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="serviceFullUrl"></param>
        /// <returns>Token if successful, null otherwise</returns>
        /// <remarks>https://developers.google.com/identity/protocols/OAuth2WebServer#exchange-authorization-code with JWT</remarks>
        internal static string GetJWT(string clientId, string serviceFullUrl)
        {
            X509Certificate2 CacheCertificate = CommonUtils.LoadCachedPrimaryCertificate();
            if (CacheCertificate == null)
                return null;

            JwtHeader jwt_header = new JwtHeader(new X509SigningCredentials(CacheCertificate));
            JwtPayload jwt_payload = new JwtPayload
            {
                { "iss", clientId }, // the service account email address printed in the "Email address" field of the Service Accounts page of your project's Google API console
                { "sub", clientId }, // the sub claim must be set to the Google identifier for a user with access to the target API, if applicable (e.g., Google Directory Service APIs). Otherwise, set the sub claim to your service account Client ID/
                { "aud", serviceFullUrl },       // the sending service or server which is requesting the token
                { "jti", Guid.NewGuid().ToString("N") },                    // unique identifier for this token between services to prevent replay attacks.
                { "exp", (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 300},         // The truncated unix epoch time at which this token will expire, expressed in seconds. This value cannot be more than 5 minutes in the future relative to the issue date.
            };

            var securityToken = new JwtSecurityToken(jwt_header, jwt_payload);
            var handler = new JwtSecurityTokenHandler();

            // Token to String so you can use it in your client
            return handler.WriteToken(securityToken);
        }
        #endregion

        private const string Yahoo_Domain = "api.login.yahoo.com";
    }
}
