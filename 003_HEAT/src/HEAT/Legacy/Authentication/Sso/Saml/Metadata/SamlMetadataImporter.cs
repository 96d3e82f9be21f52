/*
 * Imports SAML 2.0 identity-provider metadata and stores it as an authentication provider, plus a
 * signing certificate when one can be loaded. The XML is either fetched from an http or https URL
 * or passed in directly. It is loaded once to learn whether the root is a single EntityDescriptor
 * or an EntitiesDescriptor list, whose first entry is used. It is then saved back to text and
 * deserialized through a namespace-ignoring reader. The first IdP SSO descriptor supplies the
 * provider name, login and renewal URL and binding, and logout URL. These values are inserted and
 * committed in one transaction before the certificate handler receives the new provider id.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using DataLayer;
using System.Linq;
namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
	public static class SamlMetadataImporter
	{
		#region Public and Internal Methods and Operators
        
		public static string ReadXmlFromUrl(string idpUrl)
		{
			Uri parsedUrl;
			// The scheme check applies only when the string parses as an absolute URI; a string
			// that does not parse is passed to WebRequest.Create unchanged.
			if (Uri.TryCreate(idpUrl, UriKind.Absolute, out parsedUrl)
				&& parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps)
			{
				throw new NotSupportedException("Invalid Url: only http and https are supported");
			}
			var request = WebRequest.Create(idpUrl);

			// The response is disposed once its stream has been read to the end, and
			// ReadAndCloseStream disposes the stream itself.
			using (var resp = request.GetResponse())
			{
				return ReadAndCloseStream(resp.GetResponseStream());
			}
		}

		/// <summary>
		/// Takes ownership of the stream: the using block disposes it when reading ends, even if
		/// reading throws.
		/// </summary>
		public static string ReadAndCloseStream(Stream stream)
        {
            using (stream)
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }


		/// <summary>
		/// C# evaluates arguments left to right, so GetProcessedXmlReader sets rootElement before
		/// GetEntityDescriptor reads it; the return value is the new provider's Name value.
		/// </summary>
		public static string CreateAuthenticationProvider(string xml, IExecuteAction executeAction, Action<string, string, X509Certificate, ISessionContext> insertCertificateHandler, ISessionContext sessionContext)
		{
			XmlMetadataRootElement rootElement;
			return CreateAuthenticationProviderRecord(GetEntityDescriptor(GetProcessedXmlReader(xml, out rootElement), rootElement), 
                executeAction, insertCertificateHandler, sessionContext);
		}

		#endregion

		private static EntityDescriptor GetEntityDescriptor(XmlReader reader, XmlMetadataRootElement rootElement)
		{
            switch (rootElement)
            {
                case XmlMetadataRootElement.EntityDescriptor:
			        return ReadXml<EntityDescriptor>(reader);
                case XmlMetadataRootElement.EntitiesDescriptor:
		            // Only the first entity of a metadata list is imported, so an empty list makes
		            // this index throw.
		            return ReadXml<EntitiesDescriptor>(reader).EntityDescriptor[0];
                default:
		            throw new NotSupportedException(rootElement.ToString());
            }
		}

		/// <summary>
		/// Comments are dropped while loading, and the root name is inspected. The document is then
		/// saved back to text, so the returned reader sees the comment-free version; the caller
		/// holds that reader.
		/// </summary>
		private static XmlReader GetProcessedXmlReader(string xml, out XmlMetadataRootElement rootElement)
		{
			var readerSettings = new XmlReaderSettings { IgnoreComments = true };
            
            var doc = new XmlDocument();
            using (var reader = XmlReader.Create(new StringReader(xml), readerSettings))
            {
                doc.Load(reader);
            }

		    // Check the most common types for the schema.
		    rootElement = GetRootElementType(doc);            
            var writer = new StringWriter();
            doc.Save(writer);

            return new NamespaceIgnorantXmlTextReader(new StringReader(writer.ToString()));
		}

        /// <summary>
        /// Strips any namespace prefix, so "md:EntityDescriptor" becomes "EntityDescriptor", then
        /// compares the name case-insensitively. A leading or trailing colon leaves the name as is,
        /// and any other root throws NotSupportedException carrying the name.
        /// </summary>
        private static XmlMetadataRootElement GetRootElementType(XmlDocument doc)
        {
            string name = doc.DocumentElement.Name;
            if (name != null)
            {
                var colonIndex = name.IndexOf(':');
                if (colonIndex > 0 && colonIndex + 1 < name.Length)
                {
                    name = name.Substring(colonIndex + 1);
                }
            }
            
            var equalString = string.Equals(name, XmlMetadataRootElement.EntityDescriptor.ToString(), StringComparison.OrdinalIgnoreCase);
            if (equalString)
            {
                return XmlMetadataRootElement.EntityDescriptor;
            }

            equalString = string.Equals(name, XmlMetadataRootElement.EntitiesDescriptor.ToString(), StringComparison.OrdinalIgnoreCase);
            if (equalString)
            {
                return XmlMetadataRootElement.EntitiesDescriptor;
            }
            throw new NotSupportedException(name);
        }

		/// <typeparam name="T">The type to deserialize the node to.</typeparam>
		/// <param name="xmlReader">XmlReader to the node to deserialize.</param>        
		private static T ReadXml<T>(XmlReader xmlReader)
		{
			// A new XmlSerializer is built for T on every call, and the cast assumes the XML root
			// matches T.
			var serializer = new XmlSerializer(typeof(T));
			var deserialized = serializer.Deserialize(xmlReader);
			return (T)deserialized;
		}

		#region Construct Provider Info

		/// <summary>
		/// Creates the authentication provider record from an EntityDescriptor.
		/// </summary>
		/// <param name="desc">The EntityDescriptor to get info from.</param>
		/// <returns>The name of the new provider.</returns>
		private static string CreateAuthenticationProviderRecord(EntityDescriptor desc, IExecuteAction executeAction, Action<string, string, X509Certificate, ISessionContext> insertCertificateHandler, ISessionContext sessionContext)
		{
			// Values are built before the transaction opens, so metadata with no IDP descriptor or
			// no SSO service throws before anything is written.
			Dictionary<string, object> values = GetAuthProviderValues(desc);
            // This id is only the one used in the insert; after commit it is replaced by the id
            // the save response maps it to, and the certificate handler receives that id.
            string providerId = ODB.NewGuid();
            SaveAndActionResponse res;
            using (var trans = new ObjectTransaction(sessionContext))
            {
                res = new SaveAndActionResponse();
                trans.AddInsert(true, "Frs_AuthenticationProvider#", providerId, values, res.errors);
                ObjectSave.ExecuteAndCommit(trans, res.errors, executeAction);

                // Every name passed to the lambda gets the same value dictionary back.
                SaveBatch.BuildResponse(trans, pname => values, res);
                providerId = res.newObjectIds[providerId];
            }

            //GENERATE A CERTIFICATE RECORD AS WELL, SIMILAR TO THAT PROVIDED IN THE AUTH RESPONSE
            //Select the signing certificate entry
            //<keydescriptor>
            var keys = desc.IDPSSODescriptor[0].KeyDescriptor;
            // Prefers a KeyDescriptor whose use is exactly "signing", compared case-sensitively,
            // and falls back to the first key; a null or empty key array leaves key null, so no
            // certificate is stored.
            EntityDescriptorIDPSSODescriptorKeyDescriptor key = null;
            if (keys != null)
            {
                key = keys.FirstOrDefault(k => k.use == "signing");
                if (key == null && keys.Length > 0)
                {
                    key = keys[0];
                }
            }
            //</keyDescriptor>
            X509Certificate2 certificate = null;
             //Load the certificate, if cannot load, safely ignore
            if (key != null && key.KeyInfo != null && key.KeyInfo.X509Data != null)
                try
                {
                    // The X509Certificate text is decoded from base64; if construction raises
                    // CryptographicException, certificate stays null and the committed provider is
                    // kept without a certificate.
                    certificate = new X509Certificate2(Convert.FromBase64String(key.KeyInfo.X509Data.X509Certificate));
                }
                catch (System.Security.Cryptography.CryptographicException) { /*not important*/ }

            // This is the entityID host, or the raw entityID when it does not parse as an absolute
            // URI.
            var name = (string)values["Name"];
            //Add the new certificate, if any.
            if(certificate != null)
                insertCertificateHandler(providerId, name, certificate, sessionContext);
            return name;
		}

		private static Dictionary<string, object> GetAuthProviderValues(EntityDescriptor desc)
        {
            // Only the first IDPSSODescriptor is used anywhere below; a null or empty array stops
            // the import here.
            if (desc.IDPSSODescriptor == null || desc.IDPSSODescriptor.Length == 0)
                throw new InvalidOperationException("Could not find &lt;IDPSSODescriptor&gt; element.");
				
            EntityDescriptorIDPSSODescriptor idpDescriptor = desc.IDPSSODescriptor[0];

            // Create the name for the authentication provider out of the entityID authority component
            string name = desc.entityID;

            // Construct a URI out of the entityID
            Uri uri;
            if (System.Uri.TryCreate(name, UriKind.Absolute, out uri))
                name = uri.Host;

            // Find the HTTP-Redirect or HTTP-POST binding for the SingleSignOnService
            EntityDescriptorIDPSSODescriptorSingleSignOnService samlLoginService = idpDescriptor.SingleSignOnService
                .Where(s => string.Equals(s.Binding, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.Binding, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            // Just take the first binding if no preferred binding was found
            if (samlLoginService == null && idpDescriptor.SingleSignOnService.Length > 0)
                samlLoginService = idpDescriptor.SingleSignOnService[0];

            // A Redirect or POST binding, matched case-insensitively, is preferred, and otherwise
            // the first listed service is used; only an empty service list reaches this throw.
            if (samlLoginService == null)
                throw new InvalidOperationException("Could not find &lt;SingleSignOnService&gt; element.");

            // Login and renewal share the same location and binding, and each binding is stored as
            // the enum name returned by GetSamlBinding.
            var values = new Dictionary<string, object>()
                {
                    { "Name", name },
                    { "ProviderType", Sso.ExternalAuthenticationType.SAML2.ToString() },
                    { "Url", samlLoginService.Location },
                    { "SamlLoginBinding", GetSamlBinding(samlLoginService.Binding).ToString() },
                    { "RenewalUrl", samlLoginService.Location },
                    { "SamlRenewalBinding", GetSamlBinding(samlLoginService.Binding).ToString() }
                };

            // LogoutUrl is set only when at least one logout service exists, and only the first
            // one is used.
            if (idpDescriptor.SingleLogoutService.Length > 0)
            {
                values["LogoutUrl"] = idpDescriptor.SingleLogoutService[0].Location;
                values["SamlLogoutBinding"] = GetSamlBinding(idpDescriptor.SingleLogoutService[0].Binding);
            }

            return values;
        }

		private static SamlBindingType GetSamlBinding(string bindingStr)
        {
            // The switch matches the full binding URN exactly, so any other binding or spelling
            // maps to SamlBindingType.Empty.
            switch (bindingStr)
            {
                case "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect":
                    return SamlBindingType.HttpRedirect;
                case "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST":
                    return SamlBindingType.HttpPost;
                default:
                    return SamlBindingType.Empty;
            }
        }
        #endregion
        /// <summary>
        /// Types of xml files that are supported by this importer
        /// </summary>
        private enum XmlMetadataRootElement
        {
            /// <summary>
            /// These member names are compared with the document's root name through ToString, so
            /// renaming a member changes which roots are accepted.
            /// </summary>
            EntityDescriptor,
            EntitiesDescriptor
        }
	}
}
