/*
 * Starts an SSO login by sending the browser to the external identity provider. The tenant's
 * provider record is found by name through the config service, and the provider type picks the
 * ISsoAuthenticationProvider implementation. The login parameters are stored in a relay-state
 * cookie keyed by a new GUID, and the provider builds the outgoing request. An absolute URI, or
 * any AzureAD result, becomes an HTTP redirect; other results are written into the response body.
 * On failure the error is logged and, outside debug mode, the user goes back to the return URL
 * with a generic failure message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using DataLayer;
using DataLayer.Security.Sso;

using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Providers.AzureAD.Saml;
using HEAT.Legacy.Authentication.Sso.Saml;
using H_DL = HEAT.Legacy;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Handlers.Sso
{
    public class SsoLoginHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(context);

            // SsoLoginParameters.Create runs before RedirectToProviderPage's try block, so its
            // exceptions are not handled by that method.
            RedirectToProviderPage(SsoLoginParameters.Create(httpContext), new SsoErrorLogImpl(), new HttpContextWrapper(context), httpContext);
        }

        /// <summary>
        /// Public and static, taking the logger and both context types as arguments, so callers can
        /// supply their own.
        /// </summary>
        public static void RedirectToProviderPage(SsoLoginParameters loginParameters, ISsoLogger ssoLogger, HttpContextBase context, Microsoft.AspNetCore.Http.HttpContext httpContextCore)
        {
            SsoProviderRecord pr = null;

            SsoTenantLogger logger = new SsoTenantLogger(ssoLogger);

            try
            {
                // The tenant ID is set on the logger first, so every later log entry, including
                // one for an error in the lookups below, carries it.
                logger.TenantId = loginParameters.AppId;
                DataLayer.Security.Sso.SsoErrorLog.LogDebug(loginParameters.AppId, "Prepare to redirect for ProviderName: {0}, AppId: {1}", loginParameters.AuthInfo.ProviderName, loginParameters.AppId);
                ConfigServiceProviderSource source = new ConfigServiceProviderSource(loginParameters.AppId);
                // Both the record lookup and the provider factory can throw; pr stays null if the
                // first fails, which the error log below allows for.
                pr = ProviderRecord.GetProviderRecord(loginParameters.AuthInfo.ProviderName, source, true);

                ISsoAuthenticationProvider provider = SsoAuthenticationProviderFactory.GetProvider(pr.ProviderType, loginParameters.AppId);

                // The 'state' or 'RelayState' of the request.
                // Must be unique and verifiable per SAML requests (see security article).
                var relayState = Guid.NewGuid().ToString();
                // Create the RelayState cookie
                var cookie = ContextConverter.Convert(SamlUtils.CreateRelayStateCookie(loginParameters, relayState));
                // The cookie is added before the redirect or body write, so it goes out on this
                // same response and comes back with the provider's reply.
                context.Response.Cookies.Add(cookie);

                string redirectUri = provider.RedirectToProviderPage(pr, loginParameters, relayState, logger, httpContextCore);
                // AzureAD results are always redirected, even when they don't parse as an absolute
                // URI.
                if (Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri uri) || pr.ProviderType == ExternalAuthenticationType.AzureAD)
                {
                    context.Response.Redirect(redirectUri, false);
                }
                else
                {
                    try
                    {
                        // A result that is not an absolute URI is sent as the page content itself;
                        // HttpResponseBase members that a wrapper does not implement throw
                        // NotImplementedException, which is ignored here.
                        context.Response.Write(redirectUri);
                        context.Response.Flush();
                    }
                    catch (NotImplementedException) { }
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            #region catch ( exceptions )
            catch (Exception ex)
            {
                logger.LogError(ex, "Redirecting to IdP", $"Error could be related to the ConfigDB certificate password or provider record fetching errors. " +
                    $"ProviderName: {loginParameters.AuthInfo.ProviderName}, ProviderType: {(pr!=null?pr.ProviderType.ToString():"")}");

                // In debug mode the error is only logged and the response is left as it is.
                if (!loginParameters.IsDebugMode)
                {
                    // This is an error whilst redirecting. Redirect back to the original page with error message.
                    string returnUrl = IsBase64String(loginParameters.ReturnUrl) ? Encoding.UTF8.GetString(Convert.FromBase64String(loginParameters.ReturnUrl)) : loginParameters.ReturnUrl;
                    string separator = returnUrl.Contains("?") ? "&" : "?";
                    // A non-local return URL is replaced with Login.aspx, and the separator is
                    // reset to "?" because the new URL has no query string.
                    if (!IsLocalUrl(returnUrl, UrlResolver.GetClientRequestUrl(httpContextCore.Request)))
                    {
                        string localPath = UrlResolver.ResolveUrl(httpContextCore.Request, "~/");
                        if (!localPath.EndsWith("/")) { localPath += "/"; }
                        returnUrl = localPath + "Login.aspx";
                        separator = "?";
                    }
                    // The user always sees the same localized "Authentication failed" text, never
                    // the exception message. This Redirect overload ends the response.
                    context.Response.Redirect(returnUrl + separator + "message=" + context.Server.UrlEncode(S._S("Authentication failed")));
                }
            }
            #endregion
        }

        private static bool IsLocalUrl(string url, Uri requestUrl)
        {
            if (string.IsNullOrEmpty(url)) { return true; }
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) && !url.StartsWith("/"))
            {
                return (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                    && string.Equals(absolute.Host, requestUrl.Host, StringComparison.OrdinalIgnoreCase);
            }
            return !url.StartsWith("//") && !url.StartsWith("/\\") && !url.StartsWith("\\");
        }

        /// <summary>
        /// Trims the string, then requires a length that is a multiple of 4 and only base64
        /// alphabet characters with at most two trailing '='; "aGk=" passes while "abc" fails on
        /// length.
        /// </summary>
        public static bool IsBase64String(string s)
        {
            s = s.Trim();
            return (s.Length % 4 == 0) && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,2}$", RegexOptions.None);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the HttpContext held by the application instance behind the wrapper.
        /// </summary>
        private static HttpContext GetHttpContextFromHttpContextBase(HttpContextBase contextBase)
        {
            return contextBase.ApplicationInstance.Context;
        }
    }
}
