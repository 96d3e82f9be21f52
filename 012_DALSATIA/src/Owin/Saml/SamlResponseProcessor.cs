/*
 * Turns a SAML 2.0 Response string into a SamlResponse, maps its attributes to claims, and
 * verifies it. Parse loads the XML and rejects a non-success status. It takes the plain Assertion,
 * or else decrypts the EncryptedAssertion in place through the caller's IXmlDecryptor, and reads
 * the issuer, NameID, session index and attributes. GetClaims maps those attributes to claims
 * through a caller's table. ValidateResponse works on the document and assertion element that
 * Parse kept: each signature placed directly in the Response or the Assertion must verify against
 * the given certificate, at least one must exist, and the Conditions window must hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace DALSATIA.Owin.Saml
{
    public class SamlResponseProcessor : ISamlResponseProcessor
    {
        private const string AssertionNs = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string ProtocolNs = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string XmlEncNs = "http://www.w3.org/2001/04/xmlenc#";
        private const string SuccessStatus = "urn:oasis:names:tc:SAML:2.0:status:Success";
        private const string LoginIdClaim = "loginId";
        /// <summary>
        /// Widens both ends of the Conditions window, so the two clocks may differ by up to five
        /// minutes.
        /// </summary>
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

        private readonly ISsoLogger logger;

        public SamlResponseProcessor(ISsoLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Throws on empty input, malformed XML, a root that is not samlp:Response, a non-success
        /// status or no readable assertion; signatures are checked later by ValidateResponse.
        /// </summary>
        public SamlResponse Parse(string responseXml, IXmlDecryptor decryptor)
        {
            if (string.IsNullOrEmpty(responseXml))
            {
                throw new ArgumentNullException(nameof(responseXml));
            }

            // PreserveWhitespace keeps the text exactly as signed, because changed whitespace
            // would change the digests checked later; a null XmlResolver stops the loader from
            // fetching external DTDs or entities.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(responseXml);

            var ns = CreateNamespaceManager(doc);
            var root = doc.DocumentElement;
            if (root == null || root.LocalName != "Response" || root.NamespaceURI != ProtocolNs)
            {
                throw new InvalidOperationException("SAML response element is expected.");
            }

            var statusCode = (root.SelectSingleNode("samlp:Status/samlp:StatusCode", ns) as XmlElement)?.GetAttribute("Value");
            // A missing or empty StatusCode is accepted; only a present value other than Success
            // throws, with that value in the message.
            if (!string.IsNullOrEmpty(statusCode) && statusCode != SuccessStatus)
            {
                throw new InvalidOperationException(string.Format("Identity provider returned status {0}", statusCode));
            }

            bool encrypted = false;
            // A plain Assertion wins; EncryptedAssertion is looked at only when no plain one is a
            // direct child of the Response.
            var assertionElement = root.SelectSingleNode("saml:Assertion", ns) as XmlElement;
            if (assertionElement == null)
            {
                var encryptedAssertion = root.SelectSingleNode("saml:EncryptedAssertion", ns) as XmlElement;
                if (encryptedAssertion != null)
                {
                    assertionElement = DecryptAssertion(doc, encryptedAssertion, ns, decryptor);
                    encrypted = true;
                }
            }

            // Also reached when the decryptor returns null, so a failed decryption shows up as a
            // missing assertion.
            if (assertionElement == null)
            {
                throw new InvalidOperationException("SAML response does not contain an assertion.");
            }

            var assertion = ReadAssertion(assertionElement, ns);
            // An assertion without its own Issuer takes the Response-level Issuer.
            if (string.IsNullOrEmpty(assertion.IssuerUrl))
            {
                assertion.IssuerUrl = root.SelectSingleNode("saml:Issuer", ns)?.InnerText?.Trim();
            }

            return new SamlResponse(doc, assertion) { StatusCode = statusCode, IsAssertionEncrypted = encrypted };
        }

        /// <summary>
        /// Keys are the claim types to emit and values are the SAML attribute names to read, e.g.
        /// {email: mail} with mail values "a@x" and "" gives one claim email=a@x. A null response,
        /// assertion or mapping gives an empty list, without the loginId fallback.
        /// </summary>
        public IEnumerable<Claim> GetClaims(SamlResponse samlResponse, IDictionary<string, string> attributeMapping)
        {
            var result = new List<Claim>();
            var assertion = samlResponse?.Assertion;
            if (assertion == null || attributeMapping == null)
            {
                return result;
            }

            foreach (var mapping in attributeMapping)
            {
                IList<string> values;
                // Skips empty names and absent attributes; each non-empty value becomes its own
                // claim, so a multi-valued attribute gives several claims of one type.
                if (!string.IsNullOrEmpty(mapping.Value) && assertion.Attributes.TryGetValue(mapping.Value, out values))
                {
                    result.AddRange(values.Where(v => !string.IsNullOrEmpty(v)).Select(v => new Claim(mapping.Key, v)));
                }
            }

            // NameID becomes loginId only when no mapping has produced that claim already.
            if (!result.Any(c => c.Type == LoginIdClaim) && !string.IsNullOrEmpty(assertion.NameId))
            {
                result.Add(new Claim(LoginIdClaim, assertion.NameId));
            }

            return result;
        }

        /// <summary>
        /// Gives NotPassedNoCertificateError for an empty certificate, and NotPassed for a bad
        /// signature, no signature at all, or an assertion outside its Conditions; Passed needs all
        /// of these checks to succeed.
        /// </summary>
        public SamlSignatureVerificationResult ValidateResponse(SamlResponse samlResponse, byte[] certificate, bool useSha256)
        {
            if (certificate == null || certificate.Length == 0)
            {
                return SamlSignatureVerificationResult.NotPassedNoCertificateError;
            }

            var cert = new X509Certificate2(certificate);
            var doc = samlResponse.ResponseDocument;
            // The root and the assertion are checked separately because either or both may carry
            // their own signature.
            var signedElements = new List<XmlElement>();
            if (doc.DocumentElement != null)
            {
                signedElements.Add(doc.DocumentElement);
            }
            if (samlResponse.Assertion?.AssertionElement != null)
            {
                signedElements.Add(samlResponse.Assertion.AssertionElement);
            }

            bool anySignature = false;
            foreach (var element in signedElements)
            {
                var signature = element.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
                if (signature == null)
                {
                    continue;
                }

                anySignature = true;
                if (!CheckSignature(element, signature, cert))
                {
                    logger?.LogDebug("Signature verification", "Signature of <{0}> element is not valid.", element.LocalName);
                    return SamlSignatureVerificationResult.NotPassed;
                }
            }

            if (!anySignature)
            {
                logger?.LogDebug("Signature verification", "Neither response nor assertion is signed.");
                return SamlSignatureVerificationResult.NotPassed;
            }

            if (!IsWithinConditions(samlResponse.Assertion?.AssertionElement, DateTime.UtcNow))
            {
                logger?.LogDebug("Signature verification", "Assertion is outside of its validity period.");
                return SamlSignatureVerificationResult.NotPassed;
            }

            return SamlSignatureVerificationResult.Passed;
        }

        /// <summary>
        /// With no Conditions child, or no assertion element, the result is true. E.g. NotBefore
        /// 10:00 and NotOnOrAfter 11:00 accept any time from 09:55 up to, but not including, 11:05.
        /// </summary>
        private static bool IsWithinConditions(XmlElement assertionElement, DateTime now)
        {
            var conditions = assertionElement?.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.LocalName == "Conditions" && e.NamespaceURI == AssertionNs);
            if (conditions == null)
            {
                return true;
            }

            var notBefore = conditions.GetAttribute("NotBefore");
            var notOnOrAfter = conditions.GetAttribute("NotOnOrAfter");
            // An empty attribute drops that bound; values are read as UTC, and a malformed one
            // throws from XmlConvert.
            return (notBefore.Length == 0 || now >= XmlConvert.ToDateTime(notBefore, XmlDateTimeSerializationMode.Utc) - ClockSkew)
                && (notOnOrAfter.Length == 0 || now < XmlConvert.ToDateTime(notOnOrAfter, XmlDateTimeSerializationMode.Utc) + ClockSkew);
        }

        /// <summary>
        /// Copies the signed element into its own document, so SignedXml resolves the reference
        /// against that element alone and not the rest of the response.
        /// </summary>
        private bool CheckSignature(XmlElement signedElement, XmlElement signature, X509Certificate2 cert)
        {
            var ownerDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            ownerDoc.AppendChild(ownerDoc.ImportNode(signedElement, true));

            var signedXml = new SignedXml(ownerDoc.DocumentElement);
            var importedSignature = ownerDoc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .First(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
            signedXml.LoadXml(importedSignature);

            var id = signedElement.GetAttribute("ID");
            var reference = signedXml.SignedInfo.References.OfType<Reference>().FirstOrDefault();
            // Only the first Reference counts. It must be empty or equal "#" plus the element's
            // ID, e.g. "#_a1" for ID="_a1"; otherwise the check fails before any signature is
            // computed.
            if (reference == null || (!string.IsNullOrEmpty(reference.Uri) && reference.Uri != "#" + id))
            {
                return false;
            }

            try
            {
                // With true, the signature is checked with the certificate's public key only and
                // no chain is built; crypto errors are logged and count as a failed check.
                return signedXml.CheckSignature(cert, true);
            }
            catch (CryptographicException ex)
            {
                logger?.LogError(ex, "Signature verification", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The decrypted element replaces the EncryptedAssertion in the response document, so the
        /// document that SamlResponse later holds contains the decrypted assertion.
        /// </summary>
        private XmlElement DecryptAssertion(XmlDocument doc, XmlElement encryptedAssertion, XmlNamespaceManager ns, IXmlDecryptor decryptor)
        {
            if (decryptor == null)
            {
                throw new InvalidOperationException("Assertion is encrypted but no decryptor is available.");
            }

            var encryptedData = encryptedAssertion.SelectSingleNode("xenc:EncryptedData", ns) as XmlElement;
            if (encryptedData == null)
            {
                throw new InvalidOperationException("EncryptedAssertion does not contain EncryptedData.");
            }

            // Collects every EncryptedKey under the EncryptedAssertion, whether it sits inside the
            // KeyInfo of EncryptedData or beside it.
            var keys = encryptedAssertion.SelectNodes(".//xenc:EncryptedKey", ns).OfType<XmlElement>().ToList();
            var decrypted = decryptor.Decrypt(encryptedData, keys, logger);
            if (decrypted == null)
            {
                return null;
            }

            var imported = (XmlElement)doc.ImportNode(decrypted, true);
            encryptedAssertion.ParentNode.ReplaceChild(imported, encryptedAssertion);
            return imported;
        }

        /// <summary>
        /// ExternalLoginId copies NameID. Attributes sharing a Name merge into one list in document
        /// order, and attributes without a Name are dropped. Each value is trimmed, and empty
        /// strings are kept here; GetClaims skips them.
        /// </summary>
        private static SamlAssertion ReadAssertion(XmlElement assertionElement, XmlNamespaceManager ns)
        {
            var assertion = new SamlAssertion { AssertionElement = assertionElement };
            assertion.IssuerUrl = assertionElement.SelectSingleNode("saml:Issuer", ns)?.InnerText?.Trim();
            assertion.NameId = assertionElement.SelectSingleNode("saml:Subject/saml:NameID", ns)?.InnerText?.Trim();
            assertion.ExternalLoginId = assertion.NameId;
            assertion.SessionIndex = (assertionElement.SelectSingleNode("saml:AuthnStatement", ns) as XmlElement)?.GetAttribute("SessionIndex");

            foreach (XmlElement attribute in assertionElement.SelectNodes("saml:AttributeStatement/saml:Attribute", ns))
            {
                var name = attribute.GetAttribute("Name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                IList<string> values;
                if (!assertion.Attributes.TryGetValue(name, out values))
                {
                    values = new List<string>();
                    assertion.Attributes[name] = values;
                }

                foreach (XmlNode value in attribute.SelectNodes("saml:AttributeValue", ns))
                {
                    values.Add(value.InnerText?.Trim());
                }
            }

            return assertion;
        }

        /// <summary>
        /// Binds the prefixes used by the XPath queries to their namespace URIs, so the prefixes
        /// used in the incoming XML do not matter.
        /// </summary>
        private static XmlNamespaceManager CreateNamespaceManager(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("saml", AssertionNs);
            ns.AddNamespace("samlp", ProtocolNs);
            ns.AddNamespace("xenc", XmlEncNs);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            return ns;
        }
    }
}
