/*
 * Tests SamlAssertionHandler.ProcessAuthResponse with in-memory server actions instead of a
 * tenant. SignedResponse builds a SAML 2.0 Response whose Assertion is signed with the key of
 * idp-test.pfx. Post base64-encodes that XML into the SAMLResponse field of a POST form.
 * IdpServerActions records the login id that AuthenticateAndCreateSession receives, so a null
 * SessionLoginId after processing means the handler made no session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Saml;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace SaaS.Tests.Sso
{
	public class SamlAssertionHandlerTests
	{
		/// <summary>
		/// Loaded with an exportable key so PrivateKey can sign; the same certificate's RawData is
		/// the provider certificate the handler checks signatures against.
		/// </summary>
		private static readonly X509Certificate2 IdpCertificate = new X509Certificate2(
			Path.Combine(Path.GetDirectoryName(typeof(SamlAssertionHandlerTests).Assembly.Location), "Sso", "idp-test.pfx"), "test",
			X509KeyStorageFlags.Exportable);

		[Fact]
		public void SignedAssertionCreatesTheSessionOfTheMappedUser()
		{
			var actions = new IdpServerActions();
			new SamlAssertionHandler(actions).ProcessAuthResponse(Post(SignedResponse("jdoe@idp.test", DateTime.UtcNow)));

			Assert.Equal("jdoe", actions.SessionLoginId);
		}

		[Fact]
		public void TamperedExpiredOrFailedAssertionIsRefused()
		{
			// The attribute is changed after signing and lies inside the signed Assertion, so its
			// digest no longer matches.
			var tampered = SignedResponse("jdoe@idp.test", DateTime.UtcNow).Replace("SessionIndex=\"s1\"", "SessionIndex=\"s2\"");
			// Issued two hours ago, the window closed at issued plus 10 minutes, which is 1 hour
			// 50 minutes in the past.
			var expired = SignedResponse("jdoe@idp.test", DateTime.UtcNow.AddHours(-2));
			// The Responder status marks the Response as failed at the IdP even though the
			// Assertion is validly signed.
			var failedAtIdp = SignedResponse("jdoe@idp.test", DateTime.UtcNow, "Responder");

			foreach (var response in new[] { tampered, expired, failedAtIdp })
			{
				var actions = new IdpServerActions();
				new SamlAssertionHandler(actions).ProcessAuthResponse(Post(response));
				Assert.Null(actions.SessionLoginId);
			}
		}

		private static HttpContext Post(string responseXml)
		{
			var context = new DefaultHttpContext();
			context.Request.Method = "POST";
			context.Request.Host = new HostString("localhost");
			// The Form is assigned directly, so the handler reads these values without any body
			// being parsed.
			context.Request.Form = new FormCollection(new Dictionary<string, StringValues>
			{
				{ "SAMLResponse", Convert.ToBase64String(Encoding.UTF8.GetBytes(responseXml)) }
			});
			return context;
		}

		private static string SignedResponse(string nameId, DateTime issued, string status = "Success")
		{
			// PreserveWhitespace keeps the document exactly as loaded, so OuterXml serializes the
			// same text that was signed.
			var doc = new XmlDocument { PreserveWhitespace = true };
			// The Conditions window opens one minute before issued and closes ten minutes after
			// it; status fills in the last part of the StatusCode URN.
			doc.LoadXml(
				"<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_r1\" Version=\"2.0\">" +
				"<saml:Issuer>https://idp.test/</saml:Issuer>" +
				"<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:" + status + "\"/></samlp:Status>" +
				"<saml:Assertion ID=\"_a1\" Version=\"2.0\"><saml:Issuer>https://idp.test/</saml:Issuer>" +
				"<saml:Subject><saml:NameID>" + nameId + "</saml:NameID></saml:Subject>" +
				"<saml:Conditions NotBefore=\"" + XmlConvert.ToString(issued.AddMinutes(-1), XmlDateTimeSerializationMode.Utc) +
				"\" NotOnOrAfter=\"" + XmlConvert.ToString(issued.AddMinutes(10), XmlDateTimeSerializationMode.Utc) + "\"/>" +
				"<saml:AuthnStatement SessionIndex=\"s1\"/></saml:Assertion></samlp:Response>");

			var assertion = (XmlElement)doc.GetElementsByTagName("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion")[0];
			var signedXml = new SignedXml(assertion) { SigningKey = IdpCertificate.PrivateKey };
			// The reference points at the Assertion's ID, so only the Assertion is signed and the
			// outer Status can fail without breaking the signature.
			var reference = new Reference("#_a1");
			// The enveloped transform leaves the Signature element out of the digest, which is
			// needed because it is inserted inside the element it signs.
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.ComputeSignature();
			// The Signature goes right after the Assertion's first child, its Issuer.
			assertion.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), assertion.FirstChild);
			return doc.OuterXml;
		}

		// the farm's configuration server as the handler sees it: one tenant, one SAML provider, one mapped user
		private class IdpServerActions : ISamlResponseServerActions
		{
			/// <summary>
			/// Set only by AuthenticateAndCreateSession; it stays null when the handler refuses the
			/// response.
			/// </summary>
			public string SessionLoginId;

			public string GetTenantIdByUrl(Uri url) => "tenant1";

			public KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType,
				string emailForExistingProfile = null, string providerName = null)
				=> externalLoginId == "jdoe@idp.test" ? new KeyValuePair<string, SsoLogin>("jdoe", new SsoLogin(externalLoginId, "idp")) : default;

			public HeatAuthStatus AuthenticateAndCreateSession(string saasLoginId, SsoLogin ssoLogin, string ssoSessionIndex, SsoLoginParameters p, HttpContext context)
			{
				SessionLoginId = saasLoginId;
				return new HeatAuthStatus(true, saasLoginId, "Admin");
			}

			/// <summary>
			/// Every tenant and name gets the same record, whose Url is the Issuer used by
			/// SignedResponse and whose Certificate is the signing certificate's bytes.
			/// </summary>
			public SsoProviderRecord GetAuthProviderByName(string tenantId, string providerName)
				=> new SamlProviderRecord { Name = "idp", ProviderType = ExternalAuthenticationType.Saml2, Url = "https://idp.test/", Certificate = IdpCertificate.RawData };

			public string[] GetIdentityInitiatedProviderNames(string tenantId) => new[] { "idp" };

			public HeatUserLookupResult AutoProvisionUser(string tenantId, string externalLoginId, AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger)
				=> new HeatUserLookupResult { Provider = providerInfo };

			/// <summary>
			/// The responses built here are neither encrypted nor re-signed, so these two actions
			/// only throw.
			/// </summary>
			public SignedString DecryptXmlSymmetricKey(string appId, string keyAlgorithm, byte[] cipherValue) => throw new NotSupportedException();

			public SignedString SignXmlWithTenantCertificate(string appId, string samlMessageXml, string signatureAlgorithm) => throw new NotSupportedException();
		}
	}
}
