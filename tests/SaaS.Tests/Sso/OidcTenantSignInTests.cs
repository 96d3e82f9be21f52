using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Oidc;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SaaS.WebUI.Handlers.Sso;
using ServiceManager.Service.Common;
using Xunit;

namespace SaaS.Tests.Sso
{
	// OIDC sign-in against the seeded tenant (20-oidc.sql): provider TestOidc, whose sign-in server answers on 127.0.0.1:8198,
	// User1 known there as user1@oidc.test
	public class OidcTenantSignInTests
	{
		[Fact]
		public void SignedIdTokenOfTheTenantsProviderSignsInTheMappedUser()
		{
			var key = RSA.Create(2048);
			var p = key.ExportParameters(false);
			// The public key is published under kid k1, the same kid the token below carries.
			string jwks = JsonConvert.SerializeObject(new { keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = "k1",
				n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });
			var credentials = new SigningCredentials(new RsaSecurityKey(key) { KeyId = "k1" }, SecurityAlgorithms.RsaSha256);
			var handler = new JwtSecurityTokenHandler { SetDefaultTimesOnTokenCreation = false };
			var now = DateTime.UtcNow;
			// The issuer and audience must match what the seeded provider expects; the token is
			// valid from one minute before now until ten minutes after.
			string idToken = handler.WriteToken(handler.CreateJwtSecurityToken("https://oidc.test/", "saas-client",
				new ClaimsIdentity(new[] { new Claim("sub", "u-1"), new Claim("email", "user1@oidc.test") }), now.AddMinutes(-1), now.AddMinutes(10), now, credentials));

			// Written on the serving thread and read once ProcessAuthResponse has returned, after
			// the token call has been answered.
			string tokenRequest = null;
			using (var listener = new HttpListener())
			{
				// The seeded provider points at this fixed port, so it must be free when the test
				// runs.
				listener.Prefixes.Add("http://127.0.0.1:8198/");
				listener.Start();
				new Thread(() =>
				{
					while (listener.IsListening)
					{
						HttpListenerContext c;
						try { c = listener.GetContext(); } catch (Exception) { return; }
						// Every request gets the JWKS unless it is a POST, which is treated as the
						// token call whatever its path.
						string body = jwks;
						if (c.Request.HttpMethod == "POST")
						{
							tokenRequest = new StreamReader(c.Request.InputStream).ReadToEnd();
							body = JsonConvert.SerializeObject(new { access_token = "at", token_type = "Bearer", expires_in = 3600, id_token = idToken });
						}
						var bytes = Encoding.UTF8.GetBytes(body);
						c.Response.ContentType = "application/json";
						c.Response.OutputStream.Write(bytes, 0, bytes.Length);
						c.Response.Close();
					}
				}) { IsBackground = true }.Start();

				var actions = new TenantServerActions();
				var context = new DefaultHttpContext();
				context.Request.Method = "GET";
				context.Request.Scheme = "http";
				context.Request.Host = new HostString("localhost");
				context.Request.QueryString = new QueryString("?code=c0de&state=s1");
				// The SSOR cookie holds the state, a newline, and the appId, app path, provider
				// name and return URL, escaped as one value; its first line matches the state in
				// the query.
				context.Request.Headers["Cookie"] = "SSOR=" + Uri.EscapeDataString("s1\nappId=localhost&appPath=%2f&providerName=TestOidc&returnUrl=%2fLogin.aspx");
				new OidcResultHandler(actions).ProcessAuthResponse(context);

				Assert.Equal("User1", actions.SessionLoginId);
				// The secret comes from the seeded provider record, so the handler must have taken
				// it from the tenant's data.
				Assert.Contains("client_secret=saas-secret", tokenRequest);
			}
		}

		// the program's server actions over the tenant database; the session itself is made by the sign-in tests' path
		private class TenantServerActions : ISsoResponseServerActions
		{
			/// <summary>
			/// The program's own server actions, used for every call except session creation and
			/// login lookup.
			/// </summary>
			private readonly SsoResponseServerActions program = new SsoResponseServerActions();

			public string SessionLoginId;

			public string GetTenantIdByUrl(Uri url) => program.GetTenantIdByUrl(url);

			public KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType,
				string emailForExistingProfile = null, string providerName = null)
			{
				// The configuration service answers an array or null: element 0 is the SaaS login,
				// and elements 1 and 2 build the SsoLogin; null becomes default, whose Key is
				// null.
				var login = ServiceFactory.GetService<IConfigServiceAPI>().GetSaaSLoginFromExternalLogin(appId, externalLoginId, providerType, emailForExistingProfile, providerName);
				return login == null ? default : new KeyValuePair<string, SsoLogin>(login[0], new SsoLogin(login[1], login[2]));
			}

			public HeatAuthStatus AuthenticateAndCreateSession(string saasLoginId, SsoLogin ssoLogin, string ssoSessionIndex, SsoLoginParameters p, HttpContext context)
			{
				SessionLoginId = saasLoginId;
				return new HeatAuthStatus(true, saasLoginId, "SelfService");
			}

			public SsoProviderRecord GetAuthProviderByName(string tenantId, string providerName) => program.GetAuthProviderByName(tenantId, providerName);

			public string[] GetIdentityInitiatedProviderNames(string tenantId) => program.GetIdentityInitiatedProviderNames(tenantId);

			public HeatUserLookupResult AutoProvisionUser(string tenantId, string externalLoginId, AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger)
				=> program.AutoProvisionUser(tenantId, externalLoginId, provisioningInfo, providerInfo, logger);
		}
	}
}
