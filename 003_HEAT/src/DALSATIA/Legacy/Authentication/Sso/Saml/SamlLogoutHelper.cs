using System;
using DataLayer.Security.Sso;
using JetBrains.Annotations;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using Microsoft.AspNetCore.Http;
using ComponentSpace.Saml2;
using ComponentSpace.Saml2.Assertions;
using ComponentSpace.Saml2.Protocols;
using DataLayer;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlLogoutHelper
    {
        private string CreateAbsoluteURL(string relativeURL, HttpContext context)
        {
            return SaaS.WebUI.UrlResolver.ResolveServerUrl(context.Request, relativeURL);
        }

        public static void ProcessLogoutRequest(bool success, HttpContext context, ISessionContext sessionContext, [NotNull] ISamlResponseServerActions serverActions)
        {
            var axResponse = ReceiveLogoutRequest(context);
            var appId = sessionContext.ApplicationID();
            string providerName = sessionContext.AuthProviderName();

            if (string.IsNullOrEmpty(appId))
            {
                throw new Exception($"Tenant name should be supplied for logout request.");
            }

            SsoErrorLog.LogDebug(appId, "Prepare to send POST logout response for provider: {0}", providerName);

            string destinationUrl = null;
            string signingCertificateName = null;

            var providerConfig = serverActions.GetAuthProviderByName(appId, providerName) as SamlProviderRecord;

            if (providerConfig == null)
            {
                SsoErrorLog.LogDebug(appId, "SAML provider not found or has incorrect type.");
            }
            else
            {
                destinationUrl = providerConfig.LogoutUrl;
                signingCertificateName = SamlCertificateSignatureProvider.GetSignatureAlgorithm(providerConfig.SamlUseSha256);
            }

            SsoErrorLog.LogDebug(appId, "Creating logout response");
            var samlResponse = CreateLogoutResponse(success, destinationUrl, context);
            samlResponse.InResponseTo = axResponse.ID;
            var xmlDoc = samlResponse.ToXml();

            SsoErrorLog.LogDebug(appId, "Sending Logout Response");
            SsoErrorLog.LogDebug(appId, DataLayer.Html.HtmlHelper.EncodeHtml(xmlDoc.OuterXml));

            var samlDataEncoded = serverActions.SignXmlWithTenantCertificate(appId, xmlDoc.OuterXml, signingCertificateName).Value;
            var form = new Legacy.Authentication.Sso.Utils.HttpPostForm(destinationUrl);
            form.AddValue("SAMLResponse", System.Text.Encoding.UTF8.GetBytes(samlDataEncoded));
            form.Write(context, true);
        }

        private static LogoutRequest ReceiveLogoutRequest(HttpContext context)
        {
            throw new NotSupportedException("SingleLogoutService.ReceiveLogoutRequestByHTTPPost is not supported");
        }

        [NotNull]
        public static string ProcessLogoutResponse(HttpContext context)
        {
            return RedirectToLoginOnLogout(context);
        }

        public static string RedirectToLoginOnLogout(HttpContext context)
        {
            var response = ReceiveLogoutResponse(context);

            string loginUrl = "~/Login.aspx";
            if (response.IsSuccess())
            {
                return SamlUtils.RedirectToLoginPage(context, loginUrl, true);
            }

            const string errorMessage = "Authentication authority reported logout request failed.";

            SsoErrorLog.Error(context.Request.Host.Host, new SamlLogoutHandlerException(LanguageResource._E(errorMessage)));

            return SamlUtils.RedirectToLoginPage(context,
                    loginUrl + string.Format("?message=" + Uri.EscapeDataString(LanguageResource._S("Single Logout failed."))), true);
        }

        public static LogoutResponse CreateLogoutResponse(bool success, string idpLogoutUrl, HttpContext context)
        {
            var statusResponse = new LogoutResponse();

            statusResponse.Issuer = new Issuer();

            statusResponse.Issuer.Name = SaaS.WebUI.UrlResolver.ResolveServerUrl(context.Request, $"~/");

            var status = success ? "urn:oasis:names:tc:SAML:2.0:status:Success" : "urn:oasis:names:tc:SAML:2.0:status:Responder";
            statusResponse.Status = new Status(status, status);
            if (!string.IsNullOrEmpty(idpLogoutUrl))
            {
                statusResponse.Destination = idpLogoutUrl;
            }

            return statusResponse;
        }

        private static LogoutResponse ReceiveLogoutResponse(HttpContext context)
        {
            throw new NotSupportedException("SingleLogoutService.ReceiveLogoutRequestByHTTPPost is not supported");
        }
    }
}
