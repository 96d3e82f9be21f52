/*
 * Handles both sides of SAML single logout for the tenant in the current session.
 * ProcessLogoutRequest answers a LogoutRequest from the identity provider with a signed
 * LogoutResponse, posted to the provider's logout URL. ProcessLogoutResponse reads the provider's
 * answer to a logout started here and redirects to the login page, adding a failure message unless
 * the status is success. Both readers share ReceiveMessage, which accepts the POST binding (base64
 * in the form) or the redirect binding (base64 of deflated data in the query).
 */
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

        /// <summary>
        /// The incoming message is read first, so a missing or malformed SAMLRequest throws before
        /// any tenant or provider check. The tenant and provider come from the session, not from
        /// the message. The success flag chooses between the Success and Responder status.
        /// </summary>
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
                throw new Exception($"SAML provider not found or has incorrect type.");
            }
            else
            {
                destinationUrl = providerConfig.LogoutUrl;
                // Despite its name, this variable holds the signature algorithm chosen by
                // SamlUseSha256, and the signing call receives it as its algorithm argument.
                signingCertificateName = SamlCertificateSignatureProvider.GetSignatureAlgorithm(providerConfig.SamlUseSha256);
            }

            SsoErrorLog.LogDebug(appId, "Creating logout response");
            var samlResponse = CreateLogoutResponse(success, destinationUrl, context);
            // Links the response to the request being answered by copying the request's ID.
            samlResponse.InResponseTo = axResponse.ID;
            var xmlDoc = samlResponse.ToXml();

            SsoErrorLog.LogDebug(appId, "Sending Logout Response");
            SsoErrorLog.LogDebug(appId, DataLayer.Html.HtmlHelper.EncodeHtml(xmlDoc.OuterXml));

            // The signed XML text is UTF-8 encoded and posted as the SAMLResponse field to the
            // provider's logout URL.
            var samlDataEncoded = serverActions.SignXmlWithTenantCertificate(appId, xmlDoc.OuterXml, signingCertificateName).Value;
            var form = new Legacy.Authentication.Sso.Utils.HttpPostForm(destinationUrl);
            form.AddValue("SAMLResponse", System.Text.Encoding.UTF8.GetBytes(samlDataEncoded));
            form.Write(context, true);
        }

        /// <summary>The identity provider's LogoutRequest, posted (HTTP POST binding) or in the query (HTTP redirect binding).</summary>
        private static LogoutRequest ReceiveLogoutRequest(HttpContext context)
        {
            // Only the ID, the Destination, the first NameID and every SessionIndex are copied
            // into the LogoutRequest object.
            var root = ReceiveMessage(context, "SAMLRequest", "LogoutRequest");
            var request = new LogoutRequest { ID = root.GetAttribute("ID"), Destination = root.GetAttribute("Destination") };
            // Lookups are namespace-qualified, so a NameID outside the assertion namespace or a
            // SessionIndex outside the protocol namespace is not found.
            var nameId = root.GetElementsByTagName("NameID", SamlAssertionNamespace);
            if (nameId.Count > 0)
            {
                request.NameID = new NameID(nameId[0].InnerText);
            }
            foreach (System.Xml.XmlNode index in root.GetElementsByTagName("SessionIndex", SamlProtocolNamespace))
            {
                request.SessionIndexes.Add(new SessionIndex(index.InnerText));
            }
            return request;
        }

        /// <summary>
        /// Used both by the root-element check in ReceiveMessage and by the element lookups in the
        /// two readers.
        /// </summary>
        private const string SamlProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string SamlAssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";

        /// <summary>
        /// Prefers a non-empty form field and treats it as plain base64 (POST binding); otherwise
        /// it reads the query parameter as base64 of raw DEFLATE data (redirect binding). A
        /// parameter absent from both places throws InvalidOperationException, and malformed
        /// base64, deflate data or XML throws from the respective call.
        /// </summary>
        private static System.Xml.XmlElement ReceiveMessage(HttpContext context, string parameterName, string elementName)
        {
            // HasFormContentType is checked first because reading Form on a request without form
            // content throws.
            string encoded = context.Request.HasFormContentType ? (string)context.Request.Form[parameterName] : null;
            byte[] xml;
            if (!string.IsNullOrEmpty(encoded))
            {
                xml = Convert.FromBase64String(encoded);
            }
            else
            {
                encoded = context.Request.Query[parameterName];
                if (string.IsNullOrEmpty(encoded))
                {
                    throw new InvalidOperationException($"No {parameterName} in the {elementName} message.");
                }
                // HTTP redirect binding: deflated, then base 64
                using (var deflated = new System.IO.Compression.DeflateStream(new System.IO.MemoryStream(Convert.FromBase64String(encoded)), System.IO.Compression.CompressionMode.Decompress))
                using (var inflated = new System.IO.MemoryStream())
                {
                    deflated.CopyTo(inflated);
                    xml = inflated.ToArray();
                }
            }

            // With XmlResolver set to null, loading does not fetch external entities or DTDs
            // referenced by the message.
            var document = new System.Xml.XmlDocument { XmlResolver = null };
            document.LoadXml(System.Text.Encoding.UTF8.GetString(xml));
            var root = document.DocumentElement;
            // The root must be the named element in the SAML protocol namespace; for example, a
            // LogoutResponse sent where a LogoutRequest is expected is rejected.
            if (root == null || root.LocalName != elementName || root.NamespaceURI != SamlProtocolNamespace)
            {
                throw new InvalidOperationException($"The {parameterName} message is no {elementName}.");
            }
            return root;
        }

        [NotNull]
        public static string ProcessLogoutResponse(HttpContext context)
        {
            return RedirectToLoginOnLogout(context);
        }

        /// <summary>
        /// A successful status redirects to the plain login page. Any other status logs a
        /// SamlLogoutHandlerException under the request's host name and redirects with a localized
        /// "Single Logout failed." message in the query.
        /// </summary>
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

        /// <summary>
        /// The issuer is this site's root URL, and the same status URN is passed as both Status
        /// arguments. Destination is set only when the logout URL is non-empty.
        /// </summary>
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

        /// <summary>The identity provider's LogoutResponse to the logout this service asked for, posted or in the query.</summary>
        private static LogoutResponse ReceiveLogoutResponse(HttpContext context)
        {
            var root = ReceiveMessage(context, "SAMLResponse", "LogoutResponse");
            var response = new LogoutResponse { ID = root.GetAttribute("ID"), InResponseTo = root.GetAttribute("InResponseTo") };
            // Only the first StatusCode in document order is read, which is the top-level code; a
            // nested second-level code is ignored, and with no StatusCode at all Status stays
            // unset.
            var statusCode = root.GetElementsByTagName("StatusCode", SamlProtocolNamespace);
            if (statusCode.Count > 0)
            {
                var code = ((System.Xml.XmlElement)statusCode[0]).GetAttribute("Value");
                response.Status = new Status(code, code);
            }
            return response;
        }
    }
}
