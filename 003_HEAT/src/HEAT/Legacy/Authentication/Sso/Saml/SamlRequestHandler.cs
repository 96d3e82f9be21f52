/*
 * Builds SAML 2.0 AuthnRequest XML and wraps it for sending through a redirect, post or plain-link
 * binding. CreateRequestXml produces the message, and CreateBinding chooses a nested binding class
 * whose CreateRequest returns a ResponseAction for the caller to carry out. The redirect binding
 * deflates and Base64-encodes the XML into the query string and signs the query. The post binding
 * signs the XML itself and builds a form through HttpPostForm, while the plain link ignores the
 * XML. The handler shares its logger, which may be null, with the bindings it creates.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Xml;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Utils;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlRequestHandler : ISamlRequestHandler
    {
        /// <summary>
        /// Namespace URIs for the samlp protocol prefix and the saml assertion prefix used on the
        /// generated elements.
        /// </summary>
        private const string ProtocolNs = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string AssertionNs = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string HttpPostBindingUri = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        /// <summary>
        /// Passed on to the redirect and post bindings, which call it only through ?. and so accept
        /// null.
        /// </summary>
        private readonly ISsoLogger logger;

        public SamlRequestHandler(ISsoLogger logger)
        {
            this.logger = logger;
        }

        public string CreateRequestXml(SamlRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var doc = new XmlDocument();
            // Declaring xmlns:saml on the root lets the Issuer child use that prefix without
            // declaring it again.
            var root = doc.CreateElement("samlp", "AuthnRequest", ProtocolNs);
            root.SetAttribute("xmlns:saml", AssertionNs);
            // The ID starts with an underscore because an XML ID cannot begin with a digit, and a
            // GUID in N format (32 hex digits) may begin with one.
            root.SetAttribute("ID", "_" + Guid.NewGuid().ToString("N"));
            root.SetAttribute("Version", "2.0");
            // UTC time to whole seconds; the format string writes Z as a literal character.
            root.SetAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(request.DestinationUrl))
            {
                root.SetAttribute("Destination", request.DestinationUrl);
            }
            // ForceAuthn is written only when true; false leaves the attribute out.
            if (request.ForceAuth)
            {
                root.SetAttribute("ForceAuthn", "true");
            }
            // Always asks for the response over HTTP-POST, whichever binding carries the request.
            root.SetAttribute("ProtocolBinding", HttpPostBindingUri);
            if (!string.IsNullOrEmpty(request.AssertionConsumerServiceUrl))
            {
                root.SetAttribute("AssertionConsumerServiceURL", request.AssertionConsumerServiceUrl);
            }
            doc.AppendChild(root);

            var issuer = doc.CreateElement("saml", "Issuer", AssertionNs);
            // A null issuer gives an empty Issuer element instead of an exception.
            issuer.InnerText = request.IssuerUrl ?? string.Empty;
            root.AppendChild(issuer);

            var policy = doc.CreateElement("samlp", "NameIDPolicy", ProtocolNs);
            // Allows the identity provider to create a new identifier for the user.
            policy.SetAttribute("AllowCreate", "true");
            root.AppendChild(policy);

            return doc.OuterXml;
        }

        public ISamlRequestBinding CreateBinding(SamlBindingType bindingType)
        {
            switch (bindingType)
            {
                case SamlBindingType.HttpRedirect:
                // Empty falls back to the redirect binding.
                case SamlBindingType.Empty:
                    return new RedirectBinding(logger);
                case SamlBindingType.HttpPost:
                    return new PostBinding(logger);
                case SamlBindingType.SimpleLink:
                    return new SimpleLinkBinding();
                // Soap and any undefined value throw NotSupportedException.
                default:
                    throw new NotSupportedException("SAML binding is not supported: " + bindingType);
            }
        }

        /// <summary>
        /// Compresses the UTF-8 XML as raw DEFLATE with no zlib header, then Base64-encodes it.
        /// leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, and that
        /// disposal flushes the compressed bytes, so ToArray must run after the inner using.
        /// </summary>
        private static string Deflate(string xml)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(xml);
                    deflate.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        private class RedirectBinding : ISamlRequestBinding
        {
            private readonly ISsoLogger logger;

            public RedirectBinding(ISsoLogger logger)
            {
                this.logger = logger;
            }

            public ResponseAction CreateRequest(string url, string xml, string relayState, bool useSha256, ISamlSignatureProvider signatureProvider)
            {
                // An empty parse yields a collection whose ToString URL-encodes its values, which
                // the URL concatenation below depends on.
                NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
                query.Add("SAMLRequest", Deflate(xml));
                if (!string.IsNullOrEmpty(relayState))
                {
                    query.Add("RelayState", relayState);
                }

                // SigAlg is added before SignQueryString runs, so the provider sees it in the
                // collection it signs.
                if (signatureProvider != null)
                {
                    var algorithm = SamlCertificateSignatureProvider.GetSignatureAlgorithm(useSha256);
                    query.Add("SigAlg", algorithm);
                    signatureProvider.SignQueryString(query, algorithm);
                }

                // A URL that already contains ?x=1 gets &SAMLRequest=... appended; any other URL
                // gets ?SAMLRequest=....
                var separator = url.Contains("?") ? "&" : "?";
                var redirectUrl = url + separator + query;
                logger?.LogDebug("Authentication request", "Redirect binding URL: {0}", redirectUrl);
                return new ResponseAction(ResponseActionType.RedirectUrl, redirectUrl);
            }
        }

        private class PostBinding : ISamlRequestBinding
        {
            private readonly ISsoLogger logger;

            public PostBinding(ISsoLogger logger)
            {
                this.logger = logger;
            }

            public ResponseAction CreateRequest(string url, string xml, string relayState, bool useSha256, ISamlSignatureProvider signatureProvider)
            {
                // The post binding signs the XML body rather than a query string; with no
                // provider, the XML is sent unsigned.
                var signedXml = signatureProvider != null
                    ? signatureProvider.SignXml(xml, SamlCertificateSignatureProvider.GetSignatureAlgorithm(useSha256))
                    : xml;

                var form = new HttpPostForm(url);
                // SAMLRequest is passed as UTF-8 bytes, while RelayState is passed as text.
                form.AddValue("SAMLRequest", Encoding.UTF8.GetBytes(signedXml));
                if (!string.IsNullOrEmpty(relayState))
                {
                    form.AddValue("RelayState", relayState, false);
                }

                logger?.LogDebug("Authentication request", "POST binding form to {0}", url);
                // The form's string becomes the PostData payload for the caller to send.
                return new ResponseAction(ResponseActionType.PostData, form.ToString());
            }
        }

        private class SimpleLinkBinding : ISamlRequestBinding
        {
            /// <summary>
            /// Returns just the bare URL; the XML, relay state and signing inputs are ignored.
            /// </summary>
            public ResponseAction CreateRequest(string url, string xml, string relayState, bool useSha256, ISamlSignatureProvider signatureProvider)
            {
                return new ResponseAction(ResponseActionType.RedirectUrl, url);
            }
        }
    }
}
