/*
 * Tests SAML sign-in, user provisioning, failed sign-in redirects and single logout against the
 * seeded tenant database. SignedResponse signs an Assertion with RSA-SHA256 and a SHA-256 digest,
 * and Post places the base64 XML in a form field. SamlAssertionHandler processes it through
 * TenantServerActions, which uses SsoResponseServerActions and the configuration service but
 * records the login id instead of making a session. The redirect tests run SsoLoginHandler or
 * SamlLogoutHandler on a System.Web context from SystemWebContext.Create with an ASP.NET Core
 * context beside it, then read RedirectLocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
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
using SaaS.WebUI.Handlers.Sso;
using ServiceManager.Service.Common;
using Xunit;

namespace SaaS.Tests.Sso
{
	// SAML sign-in against the seeded tenant (11-sso.sql): provider TestIdp with the certificate of idp-test.pfx, User1 known there as user1@idp.test
	public class SamlTenantSignInTests
	{
		/// <summary>
		/// Resolved from the assembly location, so the pfx is found whatever the working directory
		/// is.
		/// </summary>
		private static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(SamlTenantSignInTests).Assembly.Location), "Sso");

		[Fact]
		public void ResponseSignedByTheTenantsIdpSignsInTheMappedUser()
		{
			var actions = new TenantServerActions();
			// ProcessAuthResponse returns the address the browser is sent to once sign-in is done.
			string url = new SamlAssertionHandler(actions).ProcessAuthResponse(Post(SignedResponse("user1@idp.test", IdpKey())));

			Assert.Equal("User1", actions.SessionLoginId);
			Assert.Equal("/Login.aspx?NoDefaultProvider=True", url); // site-relative, not file:///Login.aspx as Mono parses "/Login.aspx"
		}

		[Fact]
		public void ResponseOfAnUnknownUserWithEmailAndNamesProvisionsTheUser()
		{
			// A fresh e-mail each run, so no user provisioned by an earlier run matches it.
			string email = "new" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@idp.test";
			// The attribute names are the identity claim URIs for e-mail address, given name and
			// surname.
			string claims = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/";
			var actions = new TenantServerActions();
			// the start's farm management (Global.Application_Start), through which the program's server actions reach the tenant
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			new SamlAssertionHandler(actions).ProcessAuthResponse(Post(SignedResponse(email, IdpKey(),
				"<saml:AttributeStatement><saml:Attribute Name=\"" + claims + "emailaddress\"><saml:AttributeValue>" + email + "</saml:AttributeValue></saml:Attribute>" +
				"<saml:Attribute Name=\"" + claims + "givenname\"><saml:AttributeValue>Nora</saml:AttributeValue></saml:Attribute>" +
				"<saml:Attribute Name=\"" + claims + "surname\"><saml:AttributeValue>Samlson</saml:AttributeValue></saml:Attribute></saml:AttributeStatement>")));

			// The provisioned user's login id is the e-mail itself, and the session is made for
			// it.
			Assert.Equal(email, actions.SessionLoginId);
		}

		[Fact]
		public void ResponseOfAnUnknownUserWhoseEmailIsAnotherProfilesLoginIdProvisionsNoProfile()
		{
			// Unique each run, so this NameID has never been mapped before.
			string nameId = "clash" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@idp.test";
			string claims = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/";
			var actions = new TenantServerActions();
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// the e-mail attribute is the login id of the seeded User2
			new SamlAssertionHandler(actions).ProcessAuthResponse(Post(SignedResponse(nameId, IdpKey(),
				"<saml:AttributeStatement><saml:Attribute Name=\"" + claims + "emailaddress\"><saml:AttributeValue>User2</saml:AttributeValue></saml:Attribute>" +
				"<saml:Attribute Name=\"" + claims + "givenname\"><saml:AttributeValue>Clara</saml:AttributeValue></saml:Attribute>" +
				"<saml:Attribute Name=\"" + claims + "surname\"><saml:AttributeValue>Clash</saml:AttributeValue></saml:Attribute></saml:AttributeStatement>")));

			// Neither a session nor a mapping for the NameID exists afterwards, so the clash
			// stopped provisioning before any login was linked.
			Assert.Null(actions.SessionLoginId);
			Assert.Null(actions.GetSaaSLoginFromExternalLogin("localhost", nameId, ExternalAuthenticationType.SAML).Key);
		}

		[Fact]
		public void FailedSignInRequestReturnsToTheLocalPageOnlyAndRefusesAForeignOne()
		{
			// The first return URL is site-relative; the second begins with // and so names
			// another host, which must be replaced by /Login.aspx.
			foreach (var returnUrl in new[] { "/SelfService/Default.aspx", "//evil.test/x" })
			{
				var context = SystemWebContext.Create("http://localhost/handlers/sso/SsoLoginHandler.ashx", "", new StringWriter());
				var core = new DefaultHttpContext();
				core.Request.Scheme = "http";
				core.Request.Host = new HostString("localhost");
				// NoSuchIdp names no provider of the tenant, so no provider page can be reached
				// and the handler sends the browser back with a failure message.
				var p = new SsoLoginParameters("localhost", 0, "UTC", "/", null, new SsoLogin(null, "NoSuchIdp"), returnUrl, false, null, false, false);
				SsoLoginHandler.RedirectToProviderPage(p, new HEAT.Legacy.Authentication.Sso.Logging.DebugErrorLogImpl(), new System.Web.HttpContextWrapper(context), core);

				// The message is form-encoded, so its spaces appear as +.
				Assert.Equal((returnUrl.StartsWith("//") ? "/Login.aspx" : returnUrl) + "?message=Authentication+failed", context.Response.RedirectLocation);
			}
		}

		[Fact]
		public void FailedSignInRequestReturnsToAnEncodedReturnUrlAfterItsQuery()
		{
			var context = SystemWebContext.Create("http://localhost/handlers/sso/SsoLoginHandler.ashx", "", new StringWriter());
			var core = new DefaultHttpContext();
			core.Request.Scheme = "http";
			core.Request.Host = new HostString("localhost");
			// the return URL base64-encoded, as the OpenID provider leaves it in the parameters
			string returnUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes("/SelfService/Default.aspx?tab=1"));
			var p = new SsoLoginParameters("localhost", 0, "UTC", "/", null, new SsoLogin(null, "NoSuchIdp"), returnUrl, false, null, false, false);
			SsoLoginHandler.RedirectToProviderPage(p, new HEAT.Legacy.Authentication.Sso.Logging.DebugErrorLogImpl(), new System.Web.HttpContextWrapper(context), core);

			// The handler decodes the base64 return URL; tab=1 is kept, and the message is joined
			// with & because the decoded URL already has a query.
			Assert.Equal("/SelfService/Default.aspx?tab=1&message=Authentication+failed", context.Response.RedirectLocation);
		}

		[Fact]
		public void ResponseSignedByAnotherKeyIsRefused()
		{
			var actions = new TenantServerActions();
			// A fresh 2048-bit key matching no provider certificate; the rest of the response is
			// valid.
			new SamlAssertionHandler(actions).ProcessAuthResponse(Post(SignedResponse("user1@idp.test", RSA.Create(2048))));

			Assert.Null(actions.SessionLoginId);
		}

		[Fact]
		public void LogoutResponseOfTheIdpEndsOnTheLoginPageAndAnotherMessageIsRefused()
		{
			// A successful LogoutResponse ends on the login page with NoDefaultProvider=True; a
			// Responder status puts the failure message before that flag.
			Assert.Equal("/Login.aspx?NoDefaultProvider=True", LogoutRedirect("Success"));
			Assert.Equal("/Login.aspx?message=Single+Logout+failed.&NoDefaultProvider=True", LogoutRedirect("Responder"));
			// Renaming the root element makes the posted message something other than a
			// LogoutResponse, and ProcessLogoutResponse refuses it with InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => SamlLogoutHelper.ProcessLogoutResponse(Post("SAMLResponse", LogoutResponse("Success").Replace("LogoutResponse", "ArtifactResponse"))));
		}

		// where the logout handler's response sends the browser after the IdP posted its LogoutResponse
		private static string LogoutRedirect(string status)
		{
			var context = SystemWebContext.Create("http://localhost/Handlers/Sso/SamlLogoutHandler.ashx", "message=LogoutResponse", new StringWriter());
			// Only this Request is used, as the source of the method, content type and form copied
			// below.
			var posted = Post("SAMLResponse", LogoutResponse(status)).Request;
			// The form is copied onto the converted request because the System.Web context was
			// created with an empty body.
			var core = SaaS.WebUI.Context.ContextConverter.Convert(context);
			core.Request.Method = posted.Method;
			core.Request.ContentType = posted.ContentType;
			core.Request.Form = posted.Form;
			AppDomain.CurrentDomain.SetData(".appVPath", "/"); // the site's root, where System.Web resolves "~/"
			try
			{
				new SamlLogoutHandler().ProcessRequest(context);
			}
			finally
			{
				// Cleared in finally so later tests do not resolve paths against this virtual
				// root.
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
			return context.Response.RedirectLocation;
		}

		/// <summary>
		/// Builds an unsigned LogoutResponse answering request _r1 with the given status code.
		/// </summary>
		private static string LogoutResponse(string status)
		{
			return "<samlp:LogoutResponse xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_l1\" InResponseTo=\"_r1\" Version=\"2.0\">" +
				"<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:" + status + "\"/></samlp:Status></samlp:LogoutResponse>";
		}

		private static HttpContext Post(string xml)
		{
			return Post("SAMLResponse", xml);
		}

		/// <summary>
		/// Sets a form content type along with the assigned Form, so the request looks like a
		/// browser's form post under any field name.
		/// </summary>
		private static HttpContext Post(string name, string xml)
		{
			var context = new DefaultHttpContext();
			context.Request.Method = "POST";
			context.Request.Host = new HostString("localhost");
			context.Request.ContentType = "application/x-www-form-urlencoded";
			context.Request.Form = new FormCollection(new Dictionary<string, StringValues> { { name, Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) } });
			return context;
		}

		private static AsymmetricAlgorithm IdpKey()
		{
			// Each call loads a new certificate from idp-test.pfx and returns its private key, the
			// key whose certificate the tenant's provider holds.
			return new X509Certificate2(Path.Combine(Folder, "idp-test.pfx"), "test", X509KeyStorageFlags.Exportable).PrivateKey;
		}

		/// <summary>
		/// The optional attribute statement sits inside the Assertion after AuthnStatement, so the
		/// signature covers it; the Conditions window runs from one minute before now to ten
		/// minutes after.
		/// </summary>
		private static string SignedResponse(string nameId, AsymmetricAlgorithm key, string attributeStatement = "")
		{
			var now = DateTime.UtcNow;
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.LoadXml(
				"<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_r1\" Version=\"2.0\">" +
				"<saml:Issuer>https://idp.test/sso</saml:Issuer>" +
				"<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status>" +
				"<saml:Assertion ID=\"_a1\" Version=\"2.0\"><saml:Issuer>https://idp.test/sso</saml:Issuer>" +
				"<saml:Subject><saml:NameID>" + nameId + "</saml:NameID></saml:Subject>" +
				"<saml:Conditions NotBefore=\"" + XmlConvert.ToString(now.AddMinutes(-1), XmlDateTimeSerializationMode.Utc) +
				"\" NotOnOrAfter=\"" + XmlConvert.ToString(now.AddMinutes(10), XmlDateTimeSerializationMode.Utc) + "\"/>" +
				"<saml:AuthnStatement SessionIndex=\"s1\"/>" + attributeStatement + "</saml:Assertion></samlp:Response>");

			var assertion = (XmlElement)doc.GetElementsByTagName("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion")[0];
			var signedXml = new SignedXml(assertion) { SigningKey = key };
			// The signature and digest algorithms are named explicitly as RSA-SHA256 and SHA-256.
			signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
			var reference = new Reference("#_a1") { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.ComputeSignature();
			// The Signature goes right after the Assertion's first child, its Issuer.
			assertion.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), assertion.FirstChild);
			return doc.OuterXml;
		}

		// the program's server actions over the tenant database; the session itself is made by the sign-in tests' path
		private class TenantServerActions : ISamlResponseServerActions
		{
			/// <summary>
			/// The program's own server actions; tenant, provider and provisioning lookups go
			/// through them.
			/// </summary>
			private readonly SsoResponseServerActions program = new SsoResponseServerActions();

			/// <summary>
			/// Set only when the handler reaches session creation; stays null when it refuses.
			/// </summary>
			public string SessionLoginId;

			public string GetTenantIdByUrl(Uri url) => program.GetTenantIdByUrl(url);

			public KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType,
				string emailForExistingProfile = null, string providerName = null)
			{
				// as the farm server asks the configuration service
				var login = ServiceFactory.GetService<IConfigServiceAPI>().GetSaaSLoginFromExternalLogin(appId, externalLoginId, providerType, emailForExistingProfile, providerName);
				// The service answers with an array: item 0 is the SaaS login id, and items 1 and
				// 2 build the SsoLogin; null means no mapping and gives the default pair with a
				// null Key.
				return login == null ? default : new KeyValuePair<string, SsoLogin>(login[0], new SsoLogin(login[1], login[2]));
			}

			public HeatAuthStatus AuthenticateAndCreateSession(string saasLoginId, SsoLogin ssoLogin, string ssoSessionIndex, SsoLoginParameters p, HttpContext context)
			{
				SessionLoginId = saasLoginId;
				// No real session is made; the handler only needs a successful status to go on to
				// its redirect.
				return new HeatAuthStatus(true, saasLoginId, "SelfService");
			}

			public SsoProviderRecord GetAuthProviderByName(string tenantId, string providerName) => program.GetAuthProviderByName(tenantId, providerName);

			public string[] GetIdentityInitiatedProviderNames(string tenantId) => program.GetIdentityInitiatedProviderNames(tenantId);

			public HeatUserLookupResult AutoProvisionUser(string tenantId, string externalLoginId, AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger)
				=> program.AutoProvisionUser(tenantId, externalLoginId, provisioningInfo, providerInfo, logger);

			public SignedString DecryptXmlSymmetricKey(string appId, string keyAlgorithm, byte[] cipherValue) => throw new NotSupportedException();

			public SignedString SignXmlWithTenantCertificate(string appId, string samlMessageXml, string signatureAlgorithm) => throw new NotSupportedException();
		}
	}
}
