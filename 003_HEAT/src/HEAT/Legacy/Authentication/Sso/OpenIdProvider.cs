/*
 * Sends the user to an OpenID 2.0 provider by building a checkid_setup redirect URL. The request
 * also uses attribute exchange to ask for email, first name and last name, and the provider's
 * reply goes to the OpenID result handler with the login parameters carried in return_to. One
 * shared instance serves all calls, and logout returns the provider's configured logout URL.
 */
#pragma warning disable 618
using System;
using Microsoft.AspNetCore.Http;
using HEAT.Legacy.Authentication.Sso.Utils;
using HEAT.Legacy.Authentication.Sso.Logging;
using DataLayer.Security.Sso;
using SaaS.WebUI;

namespace HEAT.Legacy.Authentication.Sso
{
    public class OpenIdProvider : ISsoAuthenticationProvider
    {
        public static readonly OpenIdProvider Instance = new OpenIdProvider();

        private OpenIdProvider()
        {
        }

        public string RedirectToProviderPage(SsoProviderRecord providerInfo,
            SsoLoginParameters p, string relayState, ISsoLogger logger, HttpContext context)
        {
            // without the user's own identifier the provider's URL is the identifier (an OP identifier): the user chooses the identity there
            var loginId = p.IdpInitiatedLogin || string.IsNullOrEmpty(p.AuthInfo.LoginId) ? providerInfo.Url : p.AuthInfo.LoginId;
            string identity = loginId == providerInfo.Url ? "http://specs.openid.net/auth/2.0/identifier_select" : loginId;

            var fullReturnUrl = p.ReturnUrl;
            if (!string.IsNullOrEmpty(fullReturnUrl))
            {
                // The return URL is base64-encoded in place on the caller's parameters so that it
                // survives inside return_to. The object keeps the encoded value afterwards, so a
                // second call with the same object would encode it again.
                p.ReturnUrl = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fullReturnUrl));
            }

            // OpenID 2.0 authentication request (checkid_setup) with an attribute exchange fetch of the email address;
            // the provider answers at the OpenID result handler, which reads the login parameters back from return_to
            string returnTo = UrlResolver.ResolveServerUrl(context.Request, SsoAuthenticationConfiguration.OpenIdResultHandler) + "?" + p.ToQueryString();
            string realm = UrlResolver.ResolveServerUrl(context.Request, "~/");
            string queryString = "openid.ns=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0")
                + "&openid.mode=checkid_setup"
                + "&openid.claimed_id=" + Uri.EscapeDataString(identity)
                + "&openid.identity=" + Uri.EscapeDataString(identity)
                + "&openid.return_to=" + Uri.EscapeDataString(returnTo)
                + "&openid.realm=" + Uri.EscapeDataString(realm)
                + "&openid.ns.ax=" + Uri.EscapeDataString("http://openid.net/srv/ax/1.0")
                + "&openid.ax.mode=fetch_request"
                + "&openid.ax.type.email=" + Uri.EscapeDataString("http://axschema.org/contact/email")
                + "&openid.ax.type.firstname=" + Uri.EscapeDataString("http://axschema.org/namePerson/first")
                + "&openid.ax.type.lastname=" + Uri.EscapeDataString("http://axschema.org/namePerson/last")
                + "&openid.ax.required=email,firstname,lastname";
            logger.LogDebug("Authentication request", queryString.Replace("&", "&\r\n"));

            string url = providerInfo.Url;
            // The parameters follow '&' if the provider URL already has a query, and '?'
            // otherwise.
            string newUrl = url + (url.Contains("?") ? "&" : "?") + queryString;
            logger.LogDebug("Redirecting to URL: ", newUrl);
            return newUrl;
        }

        public string GetLogoutUrl(string ssoLoginId, string providerName, SsoProviderRecord providerInfo, string sessionIndex, string appId, HttpContext context)
        {
            // No logout request is built; the configured URL is returned as it is, even when null
            // or empty.
            return providerInfo.LogoutUrl;
        }
    }
}
