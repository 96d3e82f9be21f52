/*
 * Tests SamlMetadataImporter on IdP metadata built as strings. Metadata wraps a descriptor in an
 * EntityDescriptor, and Idp builds an IDPSSODescriptor holding an encryption key, a signing key
 * and the services it is given. The refusal tests call CreateAuthenticationProvider directly and
 * count calls of the certificate callback. The last test checks that ReadXmlFromUrl rejects a
 * non-HTTP address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ISessionContext = DataLayer.ISessionContext;
using HEAT.Legacy.Authentication.Sso.Saml.Metadata;
using Xunit;

namespace SaaS.Tests.Sso
{
	public class SamlMetadataImporterTests
	{
		/// <summary>
		/// Only the certificate's RawData is used: embedded as the signing key in Idp and compared
		/// after parsing.
		/// </summary>
		private static readonly X509Certificate2 IdpCertificate = new X509Certificate2(
			Path.Combine(Path.GetDirectoryName(typeof(SamlMetadataImporterTests).Assembly.Location), "Sso", "idp-test.pfx"), "test");

		private const string Redirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
		private const string Post = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

		// The provider record is saved through an ObjectTransaction (tenant metadata + database) before the certificate
		// handler is called, so the public entry point cannot be followed past the save in a test. This test reads the
		// metadata and builds the provider values with the importer's own private steps, the ones CreateAuthenticationProvider chains.
		[Fact]
		public void IdpMetadataBecomesProviderValues()
		{
			// The IdP offers a SOAP login, a POST login and a Redirect logout; the POST login is
			// expected as Url, so the SOAP one is passed over.
			var values = ProviderValues(Metadata(Idp(
				"<md:SingleSignOnService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:SOAP\" Location=\"https://idp.test/sso/soap\"/>" +
				"<md:SingleSignOnService Binding=\"" + Post + "\" Location=\"https://idp.test/sso/post\"/>" +
				"<md:SingleLogoutService Binding=\"" + Redirect + "\" Location=\"https://idp.test/slo\"/>")), out var entity);

			// Name is expected to be idp.test, the host shared by the entityID and every service
			// URL.
			Assert.Equal("idp.test", values["Name"]);
			Assert.Equal("https://idp.test/sso/post", values["Url"]);
			Assert.Equal("HttpPost", values["SamlLoginBinding"]);
			Assert.Equal("https://idp.test/slo", values["LogoutUrl"]);
			Assert.Equal("HttpRedirect", values["SamlLogoutBinding"].ToString());
			// Index 1 is the signing key because Idp lists the encryption key first.
			var signing = entity.IDPSSODescriptor[0].KeyDescriptor[1];
			Assert.Equal("signing", signing.use);
			// The certificate text was written with line breaks and newlines around it, which
			// Convert.FromBase64String skips, so the comparison is of the raw bytes.
			Assert.Equal(IdpCertificate.RawData, Convert.FromBase64String(signing.KeyInfo.X509Data.X509Certificate));
		}

		[Fact]
		public void MetadataWithoutIdpOrLoginServiceIsRefused()
		{
			// Counts callback calls; it must stay 0, showing each refusal happens before any
			// certificate is inserted.
			var insertedCertificates = 0;
			Action<string, string, X509Certificate, ISessionContext> insertCertificate = (id, name, c, s) => insertedCertificates++;

			// Only an SPSSODescriptor, so the metadata has no IdP role at all.
			var noIdp = Metadata("<md:SPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\"/>");
			var noLoginService = Metadata(Idp("<md:SingleLogoutService Binding=\"" + Redirect + "\" Location=\"https://idp.test/slo\"/>"));

			Assert.Contains("IDPSSODescriptor", Assert.Throws<InvalidOperationException>(() => SamlMetadataImporter.CreateAuthenticationProvider(noIdp, null, insertCertificate, null)).Message);
			Assert.Contains("SingleSignOnService", Assert.Throws<InvalidOperationException>(() => SamlMetadataImporter.CreateAuthenticationProvider(noLoginService, null, insertCertificate, null)).Message);
			// A RoleDescriptor root instead of an EntityDescriptor raises NotSupportedException
			// rather than InvalidOperationException.
			Assert.Throws<NotSupportedException>(() => SamlMetadataImporter.CreateAuthenticationProvider("<md:RoleDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\"/>", null, insertCertificate, null));
			Assert.Equal(0, insertedCertificates);
		}

		[Fact]
		public void MetadataIsReadOnlyFromAnHttpAddress()
		{
			// ReadXmlFromUrl refuses the ftp scheme with NotSupportedException.
			Assert.Throws<NotSupportedException>(() => SamlMetadataImporter.ReadXmlFromUrl("ftp://127.0.0.1/metadata.xml"));
		}

		private static string Metadata(string descriptor) =>
			"<md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" entityID=\"https://idp.test/metadata\">" +
			descriptor + "</md:EntityDescriptor>";

		/// <summary>
		/// Builds an IDPSSODescriptor whose first KeyDescriptor is for encryption and second for
		/// signing; the signing certificate is base64 with line breaks, wrapped in newlines.
		/// </summary>
		private static string Idp(string services) =>
			"<md:IDPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\">" +
			"<md:KeyDescriptor use=\"encryption\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>bm90IGEgY2VydGlmaWNhdGU=</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>" +
			"<md:KeyDescriptor use=\"signing\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>\n" + Convert.ToBase64String(IdpCertificate.RawData, Base64FormattingOptions.InsertLineBreaks) +
			"\n</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>" + services + "</md:IDPSSODescriptor>";

		/// <summary>
		/// Chains three private static methods of the importer: GetProcessedXmlReader yields a
		/// reader, GetEntityDescriptor turns it into an EntityDescriptor, and GetAuthProviderValues
		/// builds the value dictionary from that entity.
		/// </summary>
		private static Dictionary<string, object> ProviderValues(string xml, out EntityDescriptor entity)
		{
			const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
			var importer = typeof(SamlMetadataImporter);
			// The null slot receives GetProcessedXmlReader's out value, because Invoke writes out
			// arguments back into this array; args[1] then passes it on to GetEntityDescriptor.
			var args = new object[] { xml, null };
			var reader = importer.GetMethod("GetProcessedXmlReader", Private).Invoke(null, args);
			entity = (EntityDescriptor)importer.GetMethod("GetEntityDescriptor", Private).Invoke(null, new[] { reader, args[1] });
			return (Dictionary<string, object>)importer.GetMethod("GetAuthProviderValues", Private).Invoke(null, new object[] { entity });
		}
	}
}
