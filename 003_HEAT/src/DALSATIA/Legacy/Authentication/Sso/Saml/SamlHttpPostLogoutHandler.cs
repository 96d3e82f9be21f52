/*
 * Starts a SAML logout from this side over HTTP POST. It reads the tenant, provider name, user
 * login and session index from the query string and checks them and the provider's configuration.
 * It then builds a LogoutRequest, has the configuration service sign it with the tenant
 * certificate, and writes a POST form addressed to the provider's logout URL. Any failure is
 * logged, and the user is redirected to the login page with an "Authentication failed" message.
 */
using System;
using System.Linq;
using DataLayer.Security.Sso;
using JetBrains.Annotations;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using Microsoft.AspNetCore.Http;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlHttpPostLogoutHandler
    {
        private ISamlResponseServerActions configurationService;

        public SamlHttpPostLogoutHandler(ISamlResponseServerActions configurationService)
        {
            this.configurationService = configurationService;
        }

        public void ProcessRequest(HttpContext context)
        {
            // StringValues.ToString gives an empty string for an absent parameter, so the
            // IsNullOrEmpty checks below catch both absent and empty values.
            var appId = context.Request.Query["appId"].ToString();

            var providerName = context.Request.Query["providerName"].ToString();
            var ssoLoginId = context.Request.Query["ssoLoginId"].ToString();
            // The session index is not checked; an empty value is passed to CreateLogoutRequest
            // unchanged.
            var sessionIndex = context.Request.Query["sessionIndex"].ToString();

            try
            {
                if (string.IsNullOrEmpty(appId))
                {
                    throw new Exception($"Tenant name should be supplied for logout request.");
                }

                if (string.IsNullOrEmpty(providerName))
                {
                    throw new Exception($"Empty provider name in logout request for {appId}");
                }
                // The query collection has already decoded the value once, so this decodes it a
                // second time; for example, a%2520b arrives here as a%20b and becomes "a b".
                providerName = System.Web.HttpUtility.UrlDecode(providerName);

                if (string.IsNullOrEmpty(ssoLoginId))
                {
                    throw new Exception($"Empty user external login in logout request for '{providerName}'");
                }
                ssoLoginId = System.Web.HttpUtility.UrlDecode(ssoLoginId);

                SsoErrorLog.LogDebug(appId, "Prepare to send POST logout request for provider: {0}, user: {1}", providerName, ssoLoginId);

                var providerConfig = configurationService.GetAuthProviderByName(appId, providerName) as SamlProviderRecord;

                if (providerConfig == null)
                {
                    throw new Exception("SAML provider not found or has incorrect type.");
                }

                // Only providers whose logout binding is set to HTTP POST are handled; any other
                // binding ends in the error redirect.
                if (providerConfig.SamlLogoutBinding != SamlBindingType.HttpPost)
                {
                    throw new Exception($"HTTPPost LogoutBinding expected for {providerName}.");
                }

                SsoErrorLog.LogDebug(appId, "Creating logout request");

                var xmlDoc = SamlProvider.CreateLogoutRequest(ssoLoginId, providerConfig, sessionIndex, context);

                SsoErrorLog.LogDebug(appId, DataLayer.Html.HtmlHelper.EncodeHtml(xmlDoc.OuterXml));

                var signatureAlgorithm = SamlCertificateSignatureProvider.GetSignatureAlgorithm(providerConfig.SamlUseSha256);
                // The signing call returns the signed XML as text, which is UTF-8 encoded into
                // bytes for the SAMLRequest form field.
                var samlDataEncoded = configurationService.SignXmlWithTenantCertificate(appId, xmlDoc.OuterXml, signatureAlgorithm).Value;
                var form = new Legacy.Authentication.Sso.Utils.HttpPostForm(providerConfig.LogoutUrl);
                form.AddValue("SAMLRequest",System.Text.Encoding.UTF8.GetBytes(samlDataEncoded));
                form.Write(context, true);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown before the general handler below can treat it as a logout failure and
                // redirect.
                throw;
            }
            catch (Exception ex)
            {
                // appId may be empty here when the first check failed, so such errors are logged
                // under an empty tenant name.
                SsoErrorLog.ErrorFormat(appId, ex, "ProviderName: {0}, SSO User: {1}", providerName, ssoLoginId);

                var loginUrl = SamlUtils.AddNoDefaultProviderOptionToLoginUrl($"{SaaS.WebUI.UrlResolver.ResolveServerUrl(context.Request, "~/Login.aspx")}");

                // Picks the separator by whether the URL already has a query; for example,
                // Login.aspx?x=1 gets &message=..., while a bare Login.aspx gets ?message=....
                string strConnector = loginUrl.Contains("?") ? "&" : "?";
                loginUrl += strConnector +
                            "message=" +
                            Uri.EscapeDataString(LanguageResource._S("Authentication failed"));

                SamlUtils.RedirectToLoginPage(context, loginUrl, true);
            }
        }
    }
}
