/*
 * Builds and signs SAML messages for the HTTP-Redirect binding, signs XML documents with an
 * enveloped signature, decrypts XML-encrypted elements, and keeps the relay state together with
 * the login parameters in a cookie between the outgoing request and the IdP's reply. A redirect
 * URL is built in several steps: the message is deflated and base64-encoded, then collected with
 * RelayState and SigAlg in an ordered collection, then the exact encoded string those parameters
 * form is signed, and the result is appended to the endpoint URL. Decryption first recovers the
 * symmetric key through a caller-supplied handler, then picks the cipher from the data's own
 * EncryptionMethod or from the caller's default. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using DataLayer;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Utils;
using Microsoft.AspNetCore.Http;
using WebUtility = System.Net.WebUtility;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace DataLayer.Security.Sso
{
    /// <summary>
    /// Helper methods for SAML messages and the relay state cookie.
    /// </summary>
    [Obsolete("Use ISignatureProvider implementations from HEAT.Legacy.Authentication.Sso.Saml")]
    public static class SamlUtils
    {
        /// <summary>
        /// When this query string parameter is set, then the SignInPage will
        /// run the defaultById code instead of defaultByLogin
        /// </summary>
        public const string NoDefaultProviderOption = "NoDefaultProvider";

        /// <summary>
        /// XML extension method: http://www.w3.org/2001/04/xmldsig-more#rsa-sha256
        /// </summary>
        public const string Sha256Method = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        /// <summary>
        /// Creates the URL for HTTP-Redirect request message.
        /// </summary>
        /// <param name="baseURL">The base URL of the IdP's SLO/SSO endpoint.</param>
        /// <param name="samlMessageXml">The SAML message XML string.</param>
        /// <param name="relayState">The relay state.</param>
        /// <param name="key">The (optional) key to sign the request with.</param>
        /// <param name="signatureAlgorithm">Signature algorithm.</param>
        /// <returns>The url that can be used for HTTP-Redirect request.</returns>
        public static string CreateRequestRedirectURL(string baseURL, string samlMessageXml,
            string relayState, AsymmetricAlgorithm key, string signatureAlgorithm)
        {
            // The message, relay state and signature are all gathered first, so the URL receives
            // them in one pass with the same encoding that was signed.
            var queryString = CreateQueryString(
                "SAMLRequest", samlMessageXml, relayState, key, signatureAlgorithm);

            // Determine the glue between the old query and the new authentication query.
            var resultUrl = CreateURL(baseURL, queryString);

            return resultUrl;
        }

        /// <summary>
        /// Returns the parameters in the order the signature covers them: the message, RelayState
        /// when non-empty, SigAlg, then Signature. Without a key only the first two appear. The
        /// message parameter name comes from the caller, e.g. "SAMLRequest" from
        /// CreateRequestRedirectURL.
        /// </summary>
        public static NameValueCollection CreateQueryString(
            string messageQueryName,
            string samlMessage,
            string relayState,
            AsymmetricAlgorithm key,
            string signatureAlgorithm)
        {
            // before signing we need to add and encode the parameters
            // For signing please refer:
            // http://www.oasis-open.org/committees/download.php/18478/sstc-saml-bindings-errata-2.0-wd-04-diff.pdf (pg 26: 3.4.4.1 DEFLATE Encoding)
            var queryString = new NameValueCollection();
            // The stored value is raw base64; URL encoding is applied only when the string is
            // built, both for signing and for the final URL.
            queryString.Add(messageQueryName, ZipMessage(samlMessage));

            if (!string.IsNullOrEmpty(relayState))
            {
                queryString.Add("RelayState", relayState);
            }

            // With no algorithm given, the URI is chosen from the key type: a DSA provider gets
            // dsa-sha1 and an RSA provider gets rsa-sha1. Any other key throws, including an RSA
            // object that is not an RSACryptoServiceProvider.
            if (key != null)
            {
                // delaying constructing signature and checking unsupported keys
                if (string.IsNullOrEmpty(signatureAlgorithm))
                {
                    if (key is DSACryptoServiceProvider)
                    {
                        signatureAlgorithm = "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
                    }
                    else if (key is RSACryptoServiceProvider)
                    {
                        signatureAlgorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                    }
                    else
                    {
                        throw new ArgumentException("The key type is not supported: " + key.GetType().FullName);
                    }
                }

                // SigAlg is added before signing because the signed string is the encoded query
                // built so far, e.g. SAMLRequest=...&RelayState=...&SigAlg=...; Signature is then
                // appended after it, so the receiver can rebuild that same prefix.
                queryString.Add("SigAlg", signatureAlgorithm);

                // the sign need to be done on the escaped parameter
                var signature = GenerateSignature(key, signatureAlgorithm, Encoding.UTF8.GetBytes(CreateQueryString(queryString, true)));
                // The signature bytes are stored as base64 here and get URL-encoded with the other
                // values in CreateURL.
                queryString.Add("Signature", Convert.ToBase64String(signature));
            }

            return queryString;
        }

        /// <summary>
        /// Compresses the UTF-8 bytes with raw DEFLATE, which has no zlib header, and returns them
        /// as base64, the form the redirect binding expects.
        /// </summary>
        private static string ZipMessage(string samlMessage)
        {
            var bytes = Encoding.UTF8.GetBytes(samlMessage);

            using (var input = new MemoryStream())
            {
                using (var deflate = new DeflateStream(input, CompressionMode.Compress))
                {
                    deflate.Write(bytes, 0, bytes.Length);
                }

                // The buffer is read only after the deflate stream is disposed, because the last
                // compressed block is written on dispose; reading earlier would give a truncated
                // message.
                return Convert.ToBase64String(input.ToArray());
            }
        }

        /// <summary>
        /// Joins the pairs as key=value with '&amp;' between them, in the collection's insertion
        /// order. Only values are encoded and keys are written as they stand, so keys must already
        /// be URL-safe. An empty collection gives an empty string.
        /// </summary>
        private static string CreateQueryString(NameValueCollection queryString, bool encodeParameters)
        {
            var resultQueryString = new StringBuilder();
            string separator = null;

            foreach (string key in queryString.Keys)
            {
                // The separator stays null until the first pair is written, so the result never
                // starts with '&'.
                if (!string.IsNullOrEmpty(separator))
                {
                    resultQueryString.Append(separator);
                }

                var value = queryString[key];

                if (encodeParameters)
                {
                    value = EncodeQueryStringValue(value);
                }

                resultQueryString.AppendFormat("{0}={1}", key, value);

                separator = "&";
            }

            return resultQueryString.ToString();
        }

        /// <summary>
        /// URL-encodes a value and then upper-cases every percent escape, because the signed string
        /// must match byte for byte what the other side rebuilds. For example, UrlEncode turns "a
        /// b/c" into "a+b%2fc", and this method returns "a+b%2Fc"; the space stays "+", and letters
        /// outside escapes keep their case.
        /// </summary>
        private static string EncodeQueryStringValue(string queryValue)
        {
            var encodedQueryValue = HttpUtility.UrlEncode(queryValue);

            // Encoding in Uppercase
            var regEx = new Regex("%.{2}");
            MatchEvaluator eval = match => match.Value.ToUpper();
            return regEx.Replace(encodedQueryValue, eval);
        }

        /// <summary>
        /// Signs the bytes with the given key. A DSA provider uses its own SHA-1 SignData, an RSA
        /// provider hashes with the algorithm named by the URI, and any other key type throws
        /// ArgumentException.
        /// </summary>
        private static byte[]
            GenerateSignature(AsymmetricAlgorithm key, string signatureAlgorithm, byte[] dataToSign)
        {
            byte[] signature = null;

            if (key is DSACryptoServiceProvider)
            {
                signature = ((DSACryptoServiceProvider)key).SignData(dataToSign);
            }
            else
            {
                var rsaKey = key as RSACryptoServiceProvider;

                if (rsaKey == null)
                {
                    throw new ArgumentException("The key type is not supported: " + key.GetType().FullName);
                }

                if (signatureAlgorithm == Sha256Method)
                {
                    // Passing true includes the private key parameters in the blob, which the new
                    // provider needs in order to sign.
                    byte[] cspBlob = rsaKey.ExportCspBlob(true);

                    // Use a new provider which can use the private key for SHA256.
                    using (var rsaCsp = (RSACryptoServiceProvider)ServiceManager.CryptoFactory.Factory.CreateRsa())
                    {
                        rsaCsp.ImportCspBlob(cspBlob);
                        signature = rsaCsp.SignData(dataToSign, "SHA256");
                    }
                }
                else
                {
                    // Any URI other than rsa-sha256 is mapped to a hash object by
                    // GetHashAlgorithm, which throws for unknown URIs.
                    signature = rsaKey.SignData(dataToSign, GetHashAlgorithm(key, signatureAlgorithm));
                }
            }

            return signature;
        }

        /// <summary>
        /// Maps a signature URI to a new hash object from the crypto factory, applying the same
        /// key-type default as CreateQueryString when the URI is empty. The dsa-sha1 URI yields
        /// null, rsa-sha1 through rsa-sha512 yield SHA-1 through SHA-512, and any other URI throws
        /// ArgumentException.
        /// </summary>
        private static HashAlgorithm GetHashAlgorithm(AsymmetricAlgorithm key, string signatureAlgorithm)
        {
            if (string.IsNullOrEmpty(signatureAlgorithm))
            {
                if (key is DSACryptoServiceProvider)
                {
                    signatureAlgorithm = "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
                }
                else if (key is RSACryptoServiceProvider)
                {
                    signatureAlgorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                }
                else
                {
                    throw new ArgumentException("The key type is not supported: " + key.GetType().FullName);
                }
            }

            HashAlgorithm hashAlgorithm = null;

            switch (signatureAlgorithm)
            {
                case "http://www.w3.org/2000/09/xmldsig#dsa-sha1":
                    break;

                case "http://www.w3.org/2000/09/xmldsig#rsa-sha1":
                    hashAlgorithm = ServiceManager.CryptoFactory.Factory.CreateSHA1();
                    break;

                case Sha256Method:
                    hashAlgorithm = ServiceManager.CryptoFactory.Factory.CreateSHA256();
                    break;

                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384":
                    hashAlgorithm = ServiceManager.CryptoFactory.Factory.CreateSHA384();
                    break;

                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512":
                    hashAlgorithm = ServiceManager.CryptoFactory.Factory.CreateSHA512();
                    break;

                default:
                    throw new ArgumentException("The signature algorithm is not supported: " + signatureAlgorithm);
            }

            return hashAlgorithm;
        }

        private static string CreateURL(string baseURL, NameValueCollection queryString)
        {
            if (queryString == null || queryString.Count == 0)
            {
                return baseURL;
            }

            string separator = null;

            // the base URL already contains the query string, so append a new query string to the end
            if (baseURL.Contains("?"))
            {
                separator = "&";
            }
            else
            {
                separator = "?";
            }

            return $"{baseURL}{separator}{CreateQueryString(queryString, true)}";
        }

        /// <summary>
        /// Signs the whole document with an enveloped signature and returns the loaded document
        /// with the Signature element inserted. The key is required and is cast to RSA for the
        /// KeyInfo, so it must be an RSA key. When no algorithm URI is given, SignedXml keeps its
        /// default signature method.
        /// </summary>
        public static XmlDocument SignXml(
            string xml,
            AsymmetricAlgorithm key,
            string signatureAlgorithm)
        {
            if (key == null)
            {
                throw new ArgumentException("Key");
            }

            // Whitespace is preserved so that the document carrying the signature is the same text
            // that was digested; reformatting it afterwards would break the digest.
            var xmlDocument = new XmlDocument
            {
                PreserveWhitespace = true
            };

            xmlDocument.LoadXml(xml);

            var signedXml = new SignedXml(xmlDocument)
                {SigningKey = key, SignedInfo = {CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#"}};
            if (!string.IsNullOrEmpty(signatureAlgorithm))
            {
                signedXml.SignedInfo.SignatureMethod = signatureAlgorithm;
            }

            // An empty reference URI covers the whole document. The enveloped transform leaves the
            // Signature element itself out of the digest, and exclusive canonicalization
            // normalizes the rest.
            var dsigReference = new Reference {Uri = ""};
            var env = new XmlDsigEnvelopedSignatureTransform();
            dsigReference.AddTransform(env);
            dsigReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(dsigReference);
            var keyinfo = new KeyInfo();
            // KeyInfo carries the RSA public key value, so the receiver can see which key signed
            // the document.
            keyinfo.AddClause(new RSAKeyValue((RSA) key));
            signedXml.KeyInfo = keyinfo;
            signedXml.ComputeSignature();
            var xmlDigitalSignature = signedXml.GetXml();
            var importedNode = xmlDocument.ImportNode(xmlDigitalSignature, true);
            // SAML schemas place Signature right after Issuer, so the Issuer must be the document
            // element's first child node. With whitespace preserved, a leading whitespace text
            // node would count as that first child instead.
            xmlDocument.DocumentElement.InsertAfter(importedNode, xmlDocument.DocumentElement.FirstChild);

            return xmlDocument;
        }

        #region RelayState cookie
        /// <summary>
        /// Creates the cookie with relayState and encoded login parameters
        /// </summary>        
        public static HttpCookie CreateRelayStateCookie(SsoLoginParameters p, string relayState)
        {
            // The cookie value is the relay state, a newline, and then the login parameters as a
            // query string, all URL-encoded together; GetRelayStateCookieValue splits it back on
            // that newline. The cookie path is the parameters' AppPath, and RemoveRelayStateCookie
            // must be given the same path.
            return CommonUtils.CreateCookie(SsoAuthenticationConfiguration.RelayStateCookieName, p.AppPath,
                WebUtility.UrlEncode(relayState + "\n" + p.ToQueryString()));
        }

        /// <summary>
        /// Returns login parameters from the cookie to match the provided relay state.
        /// Returns null if there is no cookie or it doesn't match the given relayState
        /// </summary>
        /// <param name="context">current context.</param>
        /// <param name="relayState">if non-empty, requests relayState matching input, otherwise
        /// uses any relayState</param>
        /// <param name="logger">Optional logger.</param>
        public static SsoLoginParameters GetRelayStateCookie(HttpContext context, string relayState,
            ISsoLogger logger = null)
        {
            // An empty relayState turns matching off, so any stored state is accepted.
            var validateState = !string.IsNullOrEmpty(relayState);

            var cookie = CookieController.GetCookie(context.Request.Cookies, SsoAuthenticationConfiguration.RelayStateCookieName);
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                logger?.LogDebug("Initial request processing", "No relay state cookie found");
                return null;
            }

            // The value is URL-decoded once here, which undoes the single encoding applied in
            // CreateRelayStateCookie.
            return GetRelayStateCookieValue(WebUtility.UrlDecode(cookie.Value), relayState, validateState, logger);
        }

        /// <summary>
        /// Splits the decoded value into state and parameters and rebuilds the parameters from the
        /// query-string half. Returns null when the value does not split into exactly two parts,
        /// e.g. when the relay state itself contains a newline. Also returns null when matching is
        /// on and the stored state differs from relayState.
        /// </summary>
        private static SsoLoginParameters GetRelayStateCookieValue(
            string value, string relayState, bool checkRelayState, ISsoLogger logger)
        {
            var splitValue = value.Split('\n');
            if (splitValue.Length != 2)
            {
                // The cookie value comes from the request, so it is HTML-encoded before it is
                // logged.
                logger?.LogDebug("Initial request processing",
                    $"Relay cookie value has invalid format: {WebUtility.HtmlEncode(value)}");
                return null;
            }

            if (checkRelayState && splitValue[0] != relayState)
            {
                logger?.LogDebug("Initial request processing",
                    $"Relay cookie state mismatch: expected '{relayState}' got '{splitValue[0]}");
                return null;
            }

            return SsoLoginParameters.FromQueryString(HttpUtility.ParseQueryString(splitValue[1]));
        }

        /// <summary>
        /// Removes the cookie.
        /// </summary>
        /// <param name="context">current context.</param>
        /// <param name="appPath">authentication path. The same value that was used
        /// in <see cref="CreateRelayStateCookie"/></param>
        public static void RemoveRelayStateCookie(HttpContext context, string appPath)
        {
            // Deletes the cookie by overwriting it with an empty value that expired a day ago. The
            // path must equal the one used when the cookie was created, or the browser keeps the
            // original.
            context.Response.Cookies.Append(SsoAuthenticationConfiguration.RelayStateCookieName, string.Empty, new CookieOptions
            {
                Path = appPath,
                Expires = DateTime.Now.AddDays(-1)
            });
        }
        #endregion RelayState cookie

        /// <summary>
        /// Function for handling decryption of a encryption key using a key
        /// </summary>
        /// <param name="keyAlgorithm">Key algorithm</param>
        /// <param name="cipherValue">Cipher value</param>
        /// <returns>Decrypted key</returns>
        public delegate Byte[] DecryptXmlSymmetricKeyHandler(String keyAlgorithm, Byte[] cipherValue);

        /// <summary>
        ///     Decrypts a encryption element into a xml element
        /// </summary>
        /// <param name="encryptedElement">Encrypted element to decrypt</param>
        /// <param name="dataEncryptionMethod">Default method use to decrypt encrypted data</param>
        /// <param name="decryptXmlSymmetricKey">Handler for decrypting encryption key with a key</param>
        /// <returns>Decrypted xml element</returns>
        public static XmlElement DecryptToXml(
            string appId,
            XmlElement encryptedElement,
            IEnumerable<XmlElement> encryptedKeysNodeList,
            EncryptionMethod dataEncryptionMethod,
            DecryptXmlSymmetricKeyHandler decryptXmlSymmetricKey)
        {
            // The steps run in this order: find the encrypted key for this data, have the handler
            // decrypt it using the key algorithm URI, build the symmetric cipher, decrypt the
            // data, and parse the plaintext as a new XML document whose root element is returned.
            var encryptedData = new EncryptedData();

            encryptedData.LoadXml(encryptedElement);
            var encryptedKeys = GetEncryptedKey(encryptedData, encryptedKeysNodeList);

            var keyAlgorithm = encryptedKeys.EncryptionMethod.KeyAlgorithm;
            // A key whose EncryptionMethod names no algorithm is rejected before the handler is
            // called.
            if (keyAlgorithm == null)
            {
                throw new ArgumentException("Unsupported key encryption method " +
                                            encryptedKeys.EncryptionMethod.KeyAlgorithm);
            }

            var cipherValue = encryptedKeys.CipherData.CipherValue;
            // The handler receives the algorithm URI and the cipher bytes and must return the raw
            // symmetric key, sized for the data cipher, e.g. 32 bytes for aes256-cbc.
            var symmetricKey = decryptXmlSymmetricKey(keyAlgorithm, cipherValue);

            if (encryptedData.EncryptionMethod != null)
            {
                // use the data encryption method in the EncryptedData, which specifies how the encrypted data was encrypted
                dataEncryptionMethod = encryptedData.EncryptionMethod;
            }

            // The cipher is disposed after use; DecryptData reads the IV from the start of the
            // cipher value.
            using (var symmetricAlgorithm = CreateSymmetricKey(dataEncryptionMethod, symmetricKey))
            {
                var data = new EncryptedXml().DecryptData(encryptedData, symmetricAlgorithm);
                // The decrypted bytes are read as UTF-8 text.
                return LoadDocument(Encoding.UTF8.GetString(data)).DocumentElement;
            }
        }

        /// <summary>
        /// Only the first KeyInfo clause is examined. An inline EncryptedKey is returned directly.
        /// A RetrievalMethod is answered with the first element of the supplied list, without
        /// looking at the method's URI. A missing or empty KeyInfo, an empty list, or any other
        /// clause type throws ArgumentException.
        /// </summary>
        private static EncryptedKey GetEncryptedKey(
            EncryptedData encryptedData, IEnumerable<XmlElement> encryptedKeysNodeList)
        {
            if (encryptedData.KeyInfo == null)
            {
                throw new ArgumentException(@"The encrypted data doesn't contain any key info.");
            }

            if (encryptedData.KeyInfo.Count == 0)
            {
                throw new ArgumentException(@"The encrypted data doesn't contain any key info clauses.");
            }

            var keyInfoEnum = encryptedData.KeyInfo.GetEnumerator();
            keyInfoEnum.MoveNext();
            var keyInfo = (KeyInfoClause) keyInfoEnum.Current;

            if (keyInfo is KeyInfoEncryptedKey)
            {
                return ((KeyInfoEncryptedKey) keyInfo).EncryptedKey;
            }

            if (keyInfo is KeyInfoRetrievalMethod)
            {
                if (encryptedKeysNodeList == null || encryptedKeysNodeList.Count() == 0)
                {
                    throw new ArgumentException(
                        "There are no encrypted keys to reference from the key info retrieval method.");
                }

                var encryptedKey = new EncryptedKey();
                encryptedKey.LoadXml(encryptedKeysNodeList.FirstOrDefault());
                return encryptedKey;
            }

            throw new ArgumentException(
                string.Format("The key info clause {0} isn't supported.", keyInfo.GetType().Name));
        }

        /// <summary>
        /// Creates the cipher for a data-encryption or key-wrap URI and, when key bytes are given,
        /// checks their length: the byte count times 8 must equal the size set here. For example,
        /// 16 bytes for aes128-cbc gives 128 and passes, while 24 bytes gives 192 and throws. With
        /// a null key the algorithm is returned without a key being set. The caller owns and
        /// disposes the result.
        /// </summary>
        private static SymmetricAlgorithm CreateSymmetricKey(
            EncryptionMethod encryptionMethod, byte[] key)
        {
            if (encryptionMethod == null)
            {
                throw new ArgumentException("No data encryption method has been specified.");
            }

            SymmetricAlgorithm symmetricAlgorithm = null;

            switch (encryptionMethod.KeyAlgorithm)
            {
                case "http://www.w3.org/2001/04/xmlenc#tripledes-cbc":
                case "http://www.w3.org/2001/04/xmlenc#kw-tripledes":
                    symmetricAlgorithm = ServiceManager.CryptoFactory.Factory.CreateTripleDes();
                    // Triple DES is always set up here in its 192-bit, three-key form.
                    symmetricAlgorithm.KeySize = 192;
                    break;

                case "http://www.w3.org/2001/04/xmlenc#aes128-cbc":
                case "http://www.w3.org/2001/04/xmlenc#kw-aes128":
                    symmetricAlgorithm = ServiceManager.CryptoFactory.Factory.CreateAes();
                    symmetricAlgorithm.KeySize = 128;
                    break;

                case "http://www.w3.org/2001/04/xmlenc#aes192-cbc":
                case "http://www.w3.org/2001/04/xmlenc#kw-aes192":
                    symmetricAlgorithm = ServiceManager.CryptoFactory.Factory.CreateAes();
                    symmetricAlgorithm.KeySize = 192;
                    break;

                case "http://www.w3.org/2001/04/xmlenc#aes256-cbc":
                case "http://www.w3.org/2001/04/xmlenc#kw-aes256":
                    symmetricAlgorithm = ServiceManager.CryptoFactory.Factory.CreateAes();
                    symmetricAlgorithm.KeySize = 256;
                    break;

                default:
                    throw new ArgumentException("Unsupported data encryption method " + encryptionMethod.KeyAlgorithm);
            }

            if (key != null)
            {
                var keySize = key.Length*8;
                if (keySize != symmetricAlgorithm.KeySize)
                {
                    throw new ArgumentException(string.Format(
                        "The key size {0} doesn't match the key algorithm {1}", keySize,
                        encryptionMethod.KeyAlgorithm));
                }

                symmetricAlgorithm.Key = key;
            }

            return symmetricAlgorithm;
        }

        /// <summary>
        /// Parses the text into a whitespace-preserving document with DTD processing prohibited and
        /// no resolver, so neither DTDs nor external resources are loaded.
        /// </summary>
        private static XmlDocument LoadDocument(string xmlText)
        {
            var settings = new XmlReaderSettings {ProhibitDtd = true, XmlResolver = null};

            var metadataDocument = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };

            using (var reader = XmlReader.Create(new StringReader(xmlText), settings))
            {
                metadataDocument.Load(reader);
            }

            return metadataDocument;
        }

        /// <summary>
        /// Adds provider defaultByLogin call parameter to the login URL unless it is
        /// already there or the provider is not the default, and redirects there.
        /// </summary>
        /// <param name="context">context.</param>
        /// <param name="url">url to redirect to (url-escaped, may be changed here)</param>
        /// <param name="endResponse">Redirect the request's own response and end it; false only returns the url.</param>
        /// <returns>The url to redirect to.</returns>
        public static string RedirectToLoginPage(HttpContext context, string url, bool endResponse = true)
        {
            // The option is always added to the URL. The redirect happens only when endResponse is
            // true and the context converts to a non-null one, and the URL is returned in every
            // case.
            url = AddNoDefaultProviderOptionToLoginUrl(url);
            if (endResponse)
            {
                global::SaaS.WebUI.Context.ContextConverter.Convert(context)?.Response.Redirect(url, true);
            }

            return url;
        }

        /// <summary>
        /// Adds provider defaultByLogin call parameter to the login URL unless it is
        /// already there or the provider is not the default.
        /// </summary>
        /// <param name="url">url to redirect to (url-escaped, may be changed here)</param>
        public static string AddNoDefaultProviderOptionToLoginUrl(string url)
        {
            // Takes an escaped URL, decodes it once, and returns it unescaped with
            // NoDefaultProvider=True in the query, replacing any existing value for that key
            // rather than adding a second. A '#' route keeps its place at the end, and any query
            // found inside the route is moved in front of the '#'.
            url = WebUtility.UrlDecode(url);

            string loginUrlPath, loginUrlQuery;
            
            Uri uri;
            // The StartsWith check keeps rooted paths such as "/Login.aspx" on the relative
            // branch, since some runtimes parse them as absolute file URIs.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !url.StartsWith("/"))
            {
                loginUrlPath = uri.GetLeftPart(UriPartial.Path) + uri.Fragment;
                loginUrlQuery = uri.Query;
            }
            else
            {
                // else try relative url
                if (!Uri.TryCreate(url, UriKind.Relative, out uri))
                {
                    // Text that is neither an absolute nor a relative URI stops here with an
                    // exception.
                    throw new InvalidOperationException($"Failed to parse following url: {url}");
                }

                // Everything after the '?' is taken as the query, so for "/app/#/login?x=1" the
                // path is "/app/#/login" and the query is "x=1".
                var urlParts = url.Split('?');
                loginUrlPath = urlParts[0];
                if (urlParts.Length == 2)
                {
                    loginUrlQuery = urlParts[1];
                }
                else
                {
                    loginUrlQuery = "";
                }
            }

            var query = HttpUtility.ParseQueryString(loginUrlQuery);
            // Setting the indexer replaces any existing value. The invariant string of true is
            // "True", so the rebuilt query ends with NoDefaultProvider=True.
            query[NoDefaultProviderOption] = true.ToString(CultureInfo.InvariantCulture);
            var newQuery = query.ToString();

            string resultUrl = "";
            if (loginUrlPath.Contains("#"))
            {
                //loginUrlPath -   path#angularjsstate
                var angularUrl = loginUrlPath.Split('#');
                //pathAndQueryParams - angularjsstate?params             
                var pathAndQueryParams = angularUrl[1].Split('?');
                string oldQueryParams = "";
                if (pathAndQueryParams.Length == 2)
                    oldQueryParams = pathAndQueryParams[1] + "&";

                //URL = path?oldqueryString&NoDefaultProviderOption=true#angularstate
                resultUrl = angularUrl[0] + "?" + oldQueryParams + newQuery + "#" + pathAndQueryParams[0];
            }
            else
            {
                // Without a route the rebuilt query simply follows the path, e.g.
                // "/Login.aspx?a=1" becomes "/Login.aspx?a=1&NoDefaultProvider=True".
                resultUrl = loginUrlPath + "?" + newQuery;
            }

            return resultUrl;
        }

        #region encrypted cookie
        /// <summary>
        /// Encrypts the value with the certificate's RSA public key and stores it base64-encoded.
        /// The false argument selects PKCS#1 v1.5 padding instead of OAEP. That padding limits the
        /// plaintext to the key size in bytes minus 11, e.g. 245 UTF-8 bytes for a 2048-bit key.
        /// </summary>
        private static HttpCookie GetEncryptedCookie(
            string cookieName,
            string cookiePath,
            string cookieValue,
            X509Certificate2 x509Certificate)
        {
            var bytes = Encoding.UTF8.GetBytes(cookieValue);

            var encryptedBytes =
                ((RSACryptoServiceProvider) x509Certificate.PublicKey.Key).Encrypt(bytes, false);

            return CommonUtils.CreateCookie(cookieName, cookiePath, Convert.ToBase64String(encryptedBytes));
        }

        /// <summary>
        /// Reverses GetEncryptedCookie. A missing or empty cookie gives null; otherwise the base64
        /// value is decrypted with the certificate's private key, which must be present, and read
        /// as UTF-8.
        /// </summary>
        private static string GetDecryptedCookieValue(
            string cookieName, X509Certificate2 x509Certificate, HttpContext context)
        {
            var cookie = CookieController.GetCookie(context.Request.Cookies, cookieName);
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                return null;
            }

            var encryptedBytes = Convert.FromBase64String(cookie.Value);

            if (!x509Certificate.HasPrivateKey)
            {
                throw new InvalidOperationException("Private key required in certificate");
            }

            var decryptedBytes =
                ((RSACryptoServiceProvider) x509Certificate.PrivateKey).Decrypt(
                    encryptedBytes, false);

            return Encoding.UTF8.GetString(decryptedBytes);
        }

        private static string GetCookieName(string appId, string providerName, string cookieName)
        {
            // Joins the three parts with underscores, e.g. "app", "idp" and "state" give
            // "app_idp_state".
            return appId + "_" + providerName + "_" + cookieName;
        }
        #endregion

    }
}
