/*
 * Builds outgoing SAML messages: authentication requests for an identity provider, and logout URLs
 * or logout request XML. A login starts in RedirectToProviderPage, which casts the record to
 * SamlProviderRecord and picks the login or renewal URL and binding. It then passes them to the
 * lower-level overload, which builds the request, serializes it with a handler from the injected
 * protocol factory and hands it to the chosen binding with the injected signature provider. Issuer
 * and consumer URLs are resolved against the current request, so a live HttpContext is needed.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using ComponentSpace.Saml2;
using ComponentSpace.Saml2.Assertions;
using ComponentSpace.Saml2.Protocols;
using HEAT.Legacy.Authentication.Sso.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using SaaS.WebUI;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    /// <summary>
    /// Holds no per-request state; the three fields are set only in the constructor and read by
    /// each call.
    /// </summary>
    public class SamlProvider : ISsoAuthenticationProvider
    {
        private const string LogoutUrlParameterName = "LogoutUrl";
        /// <summary>
        /// Turned into an absolute URL against the current request each time an authentication
        /// request is built.
        /// </summary>
        private string assertionConsumerUrl;
        private ISamlSignatureProvider signatureProvider;
        private ISamlProtocolFactory samlFactory;

        public SamlProvider(ISamlProtocolFactory samlProtocol, ISamlSignatureProvider signatureProvider,
        string assertionConsumerUrl)
        {
            this.signatureProvider = signatureProvider;
            this.assertionConsumerUrl = assertionConsumerUrl;
            this.samlFactory = samlProtocol;
        }

        public string RedirectToProviderPage(SsoProviderRecord providerInfo, SsoLoginParameters p, string relayState,
            ISsoLogger logger, HttpContext context)
        {
            // Builds the binding's ResponseAction, then reduces it to a single string, which is
            // either a redirect URL or post data depending on the binding.
            var response = this.RedirectToProviderPageInternal(providerInfo, p, relayState, logger, context);
            return this.ProcessResponseAction(context, response);
        }

        public ResponseAction RedirectToProviderPageInternal(SsoProviderRecord providerInfo, SsoLoginParameters p, 
            string relayState, ISsoLogger logger, HttpContext context)
        {
            // The cast throws InvalidCastException for any record that is not a
            // SamlProviderRecord, so this provider must be paired with SAML provider records.
            var authProviderInfo = (SamlProviderRecord)providerInfo;
            logger.LogDebug("Authentication request", "{0}", p.ToQueryString());
            if (p.IsSessionRenewal)
            {
                logger.LogDebug("Authentication request", "Session Renewal");
            }
            else
            {
                logger.LogDebug("Authentication request","Regular Log-in");
            }

            string identityProviderUrl;
            SamlBindingType bindingType;
            // A renewal with no RenewalUrl configured falls back to the normal login URL and login
            // binding, so it proceeds as a regular login.
            if (p.IsSessionRenewal && !string.IsNullOrEmpty(authProviderInfo.RenewalUrl))
            {
                // session renewal
                identityProviderUrl = authProviderInfo.RenewalUrl;
                bindingType = authProviderInfo.SamlRenewalBinding;
            }
            else
            {
                // login
                identityProviderUrl = authProviderInfo.Url;
                bindingType = authProviderInfo.SamlLoginBinding;
            }

            // Checked after the URL choice, so it overrides the renewal binding as well as the
            // login binding.
            if (authProviderInfo.SamlDontSendRequestParameters)
            {
                logger.LogDebug(
                    "Authentication request",
                    "\"Don't send request parameters, just redirect\" legacy option is selected - overrinding specified binding to SimpleLink");
                bindingType = SamlBindingType.SimpleLink;
            }

            // Uses this instance's signature provider; the public overload takes one as an
            // argument so a caller can sign with a different provider.
            return this.RedirectToProviderPage(identityProviderUrl, bindingType, relayState, authProviderInfo.SamlForceAuth,
                authProviderInfo.SamlUseSha256, this.signatureProvider,
                logger,
                context);
        }

        public ResponseAction RedirectToProviderPage(string identityProviderUrl, SamlBindingType loginBinding, 
            string relayState, bool forceAuth, bool useSha256, ISamlSignatureProvider signatureProvider, 
            ISsoLogger logger, HttpContext context)
        {
            logger.LogDebug("Authentication request", "IdP Url: {0}, Binding: {1}", identityProviderUrl, loginBinding.ToString());
            var request = this.CreateAuthnRequest(identityProviderUrl, forceAuth, context);
            var requestHandler = this.samlFactory.CreateRequestHandler(logger);
            string xml = requestHandler.CreateRequestXml(request);
            logger.LogDebug("Authentication request", xml.PrepareXmlForLog(), identityProviderUrl);
            var algorithm = SamlCertificateSignatureProvider.GetSignatureAlgorithm(useSha256);

            // Relay state is sent as Base64 of its UTF-8 bytes, so "abc" becomes "YWJj"; a null
            // relay state stays null and is passed on as is.
            if (relayState != null)
            {
                relayState = Convert.ToBase64String(Encoding.UTF8.GetBytes(relayState));
            }

            // The binding decides whether the result is a redirect URL or post data; useSha256 and
            // the signature provider are forwarded to it unchanged.
            return requestHandler.CreateBinding(loginBinding).CreateRequest(identityProviderUrl, xml,
                relayState, useSha256, signatureProvider);
        }

        /// <summary>
        /// Both supported action types yield UrlOrData unchanged, so the caller must know from the
        /// binding whether it got a URL or post data; any other action type throws
        /// NotSupportedException.
        /// </summary>
        private string ProcessResponseAction(HttpContext context, ResponseAction action)
        {
            var response = context.Response;
            switch (action.Action)
            {
                case ResponseActionType.RedirectUrl: return action.UrlOrData;
                case ResponseActionType.PostData: return action.UrlOrData;
                default: throw new NotSupportedException(action.Action.ToString());
            }
        }

        public string GetLogoutUrl(string ssoLoginId, string providerName, SsoProviderRecord providerInfo,
            string sessionIndex, string appId, HttpContext context)
        {
            var authProviderInfo = (SamlProviderRecord)providerInfo;
            // A null or empty LogoutUrl means no provider logout is done, and the method returns
            // string.Empty.
            if (!string.IsNullOrEmpty(authProviderInfo.LogoutUrl))
            {
                // Shared WS-Federation sign out URL
                if (authProviderInfo.LogoutUrl.EndsWith("?wa=wsignout1.0"))
                {
                    return authProviderInfo.LogoutUrl;
                }

                if (authProviderInfo.SamlLogoutBinding == SamlBindingType.SimpleLink)
                {
                    return authProviderInfo.LogoutUrl;
                }

                // Only Soap and HttpPost reach this switch after the SimpleLink check; any other
                // binding throws NotSupportedException.
                switch (authProviderInfo.SamlLogoutBinding)
                {
                    case SamlBindingType.Soap:
                        // The logout XML is built here and given to the SOAP binding's
                        // CreateRequest with a logger scoped to the tenant in appId; the binding's
                        // UrlOrData is returned.
                        var xml = CreateLogoutRequest(ssoLoginId, authProviderInfo, sessionIndex, context);
                        var tenantLogger = new SsoTenantLogger(new SsoErrorLogImpl()) { TenantId = appId };
                        var logoutHandler = this.samlFactory.CreateRequestHandler(tenantLogger).CreateBinding(SamlBindingType.Soap);
                        var request = logoutHandler.CreateRequest(authProviderInfo.LogoutUrl, xml.OuterXml, null, 
                            authProviderInfo.SamlUseSha256, this.signatureProvider);
                        return request.UrlOrData;

                    case SamlBindingType.HttpPost:
                        // HTTP Post logout goes through the post logout handler page
                        return GetSamlPostLogoutHandlerUrl(ssoLoginId, providerName, sessionIndex, appId, context);

                    default:
                        throw new NotSupportedException(string.Format("Provider LogoutBinding type not supported: {0}",
                            authProviderInfo.SamlLogoutBinding));
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets Issuer to this site's root URL, NameID to the SSO login id and Destination to the
        /// provider's LogoutUrl, then returns the request as an XmlElement.
        /// </summary>
        public static XmlElement CreateLogoutRequest(string ssoLoginId, SamlProviderRecord authProviderInfo,
            string sessionIndex, HttpContext httpContext)
        {
            var isSessionIndexPresent = !string.IsNullOrEmpty(sessionIndex);

            // Define LogoutRequest object and add basic xml tags
            var request = new LogoutRequest
                          {
                              Issuer = new Issuer { Name = UrlResolver.ResolveServerUrl(httpContext.Request, "~/") },
                              NameID = new NameID { Name = ssoLoginId },
                              Destination = authProviderInfo.LogoutUrl
                          };

            // Session Index
            if (isSessionIndexPresent)
            {
                // Only a non-empty index is added, so a missing one leaves SessionIndexes empty
                // and triggers the NameID Format fallback below.
                request.SessionIndexes.Add(new SessionIndex(sessionIndex));
            }

            var xml = request.ToXml();

            // If SessionIndex is missing, format is specified in order to internally (during signing) override default NameID format (=1.1)
            // It is done to support fallback scenario, when session Index is somehow missing and NameId has to be used instead
            if (!isSessionIndexPresent)
            {
                // Relies on ToXml writing the NameID element with the saml prefix, because
                // GetElementsByTagName matches the qualified name literally.
                var nameIdElement = xml.GetElementsByTagName("saml:NameID")[0];
                var formatAttribute = nameIdElement.OwnerDocument.CreateAttribute("Format");
                formatAttribute.Value = "http://schemas.xmlsoap.org/claims/UPN";
                nameIdElement.Attributes.Append(formatAttribute);
            }

            return xml;
        }

        /// <summary>
        /// Delegates to UrlResolver.ResolveServerUrl, so the result depends on the server URL of
        /// the current request.
        /// </summary>
        private string CreateAbsoluteURL(string relativeURL, HttpContext context)
        {
            return UrlResolver.ResolveServerUrl(context.Request, relativeURL);
        }

        private string CreateAssertionConsumerServiceURL(HttpContext context)
        {
            return this.CreateAbsoluteURL(this.assertionConsumerUrl, context);
        }

        /// <summary>
        /// The issuer is the site root and the consumer URL is the configured assertion consumer
        /// path, both made absolute against the current request.
        /// </summary>
        private SamlRequest CreateAuthnRequest(string identityProviderSsoUrl, bool forceAuthentication, HttpContext context)
        {
            var issuerUrl = this.CreateAbsoluteURL("~/", context);
            var assertionConsumerServiceUrl = this.CreateAssertionConsumerServiceURL(context);

            return new SamlRequest
                   {
                       DestinationUrl = identityProviderSsoUrl,
                       IssuerUrl = issuerUrl,
                       ForceAuth = forceAuthentication,
                       AssertionConsumerServiceUrl = assertionConsumerServiceUrl
                   };
        }

        /// <summary>
        /// Builds the URL of the local HTTP POST logout handler page; appId, providerName,
        /// ssoLoginId and sessionIndex are URL-encoded, so "a b" becomes "a+b", while mode is
        /// inserted as given and defaults to "request".
        /// </summary>
        private static string GetSamlPostLogoutHandlerUrl(string ssoLoginId, string providerName, string sessionIndex, 
            string appId, HttpContext context, string mode = "request")
        {
            // Url of Post logout handler
            var url = UrlResolver.ResolveUrl(context.Request, "~/handlers/sso/SamlHttpPostLogoutHelper.ashx");

            // Url arguments to be passed to logout URL
            return string.Format("{0}?appId={1}&providerName={2}&ssoLoginId={3}&sessionIndex={4}&mode={5}",
                url, HttpUtility.UrlEncode(appId), HttpUtility.UrlEncode(providerName), HttpUtility.UrlEncode(ssoLoginId), HttpUtility.UrlEncode(sessionIndex), mode);
        }

        #region ISAuthenticationProvider Members

        /// <summary>
        /// Unlike the longer overload, returns the configured LogoutUrl as is, without checking the
        /// binding or using the context.
        /// </summary>
        public string GetLogoutUrl(SsoProviderRecord providerInfo, HttpContext context)
        {
            return providerInfo.LogoutUrl;
        }

        public static string ResolveServerUrl(HttpRequest request, string serverUrl, bool forceHttps) 
        {
            if (serverUrl.IndexOf("://") > -1)
                return serverUrl;
            string newUrl = serverUrl;
            var originalUri = new Uri(request.GetEncodedUrl());
            newUrl =
                (forceHttps ? "https" : originalUri.Scheme) +
                "://" + originalUri.Authority + newUrl;

            return newUrl;
        }

        #endregion
    }
}
