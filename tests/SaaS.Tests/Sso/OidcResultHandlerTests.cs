/*
 * Drives OidcResultHandler.ProcessAuthResponse against an identity provider served in-process on a
 * free loopback port. The server actions used here cover one tenant, one OIDC provider and one
 * mapped user. Each test sets the ID token the provider will hand out, sends a GET callback with a
 * code and a state, and then inspects what reached the test: the login it asked to sign in, the
 * body of the token request, or the auth-state cookie it set. IdToken signs tokens with a chosen
 * RSA key, kid, audience, issuer and issue time, so the refusal test can vary one property at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using DataLayer.Security.Sso;
using HEAT.Cache;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Oidc;
using HEAT.Legacy.Authentication.Sso.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Xunit;

namespace SaaS.Tests.Sso
{
	public class OidcResultHandlerTests : IDisposable
	{
		private const string ClientId = "saas-client";
		private const string Issuer = "https://idp.test/";

		/// <summary>
		/// The provider's signing key; its public half is published in the JWKS under kid k1, so
		/// tokens signed with it under that kid are the ones meant to validate.
		/// </summary>
		private readonly RSA idpKey = RSA.Create(2048);
		private readonly IdentityProvider idp;

		public OidcResultHandlerTests()
		{
			idp = new IdentityProvider(idpKey);
		}

		/// <summary>
		/// Closing the listener makes GetContext throw on the serving thread, so Serve returns and
		/// the thread ends.
		/// </summary>
		public void Dispose() => idp.Dispose();

		[Fact]
		public void SignedIdTokenCreatesTheSessionOfTheMappedUser()
		{
			idp.IdToken = IdToken(idpKey, "k1", ClientId, Issuer, DateTime.UtcNow);
			var actions = new IdpServerActions(idp.Url);
			// The handler exchanges the code at the token endpoint; jdoe is the login
			// IdpServerActions maps from the token's email claim.
			new OidcResultHandler(actions).ProcessAuthResponse(Get("?code=c0de&state=s1"));

			Assert.Equal("jdoe", actions.SessionLoginId);
			// These substrings show the handler sent the code it received and its own client id.
			Assert.Contains("code=c0de", idp.TokenRequest);
			Assert.Contains("client_id=" + ClientId, idp.TokenRequest);
		}

		[Fact]
		public void WithoutAClientSecretTheStateAndIdTokenAreKeptInTheAuthStateCookieForTheLogout()
		{
			idp.IdToken = IdToken(idpKey, "k1", ClientId, Issuer, DateTime.UtcNow);
			// Null as the secret gives a provider record without a client secret, which is the
			// case the certificate and cookie below prepare for.
			var actions = new IdpServerActions(idp.Url, null);
			// the farm's token-signing certificate, which signs the client assertion, and the cookie as the application's start registers it
			HeatCacheController.Cache.Insert("OIDCTokenSigningCertificate", new X509Certificate2(
				Path.Combine(Path.GetDirectoryName(typeof(OidcResultHandlerTests).Assembly.Location), "Sso", "idp-test.pfx"), "test"));
			global::DataLayer.CookieController.RegisterSecureCookie(SsoAuthenticationConfiguration.OIDCAuthStateCookieName, false);
			try
			{
				var context = Get("?code=c0de&state=s1");
				new OidcResultHandler(actions).ProcessAuthResponse(context);

				var logout = Get("");
				// Carries only the name=value part of the handler's Set-Cookie header, the text
				// before the first semicolon, into the next request's Cookie header, as a browser
				// would.
				logout.Request.Headers["Cookie"] = context.Response.Headers["Set-Cookie"].Single(c => c.StartsWith(SsoAuthenticationConfiguration.OIDCAuthStateCookieName + "=")).Split(';')[0];
				var state = CommonUtils.GetOidcAuthStateCookie(logout);
				Assert.Equal("s1", state.RelayState);
				Assert.Equal(idp.IdToken, state.IdToken);
			}
			finally
			{
				// Removes the certificate from the shared cache so that later tests do not pick it
				// up.
				HeatCacheController.Cache.Delete("OIDCTokenSigningCertificate");
			}
		}

		[Fact]
		public void IdTokenOfAnotherKeyAudienceIssuerOrTimeIsRefused()
		{
			// another key under the published kid, another audience, another issuer, expired, unpublished kid, no kid
			var tokens = new[]
			{
				IdToken(RSA.Create(2048), "k1", ClientId, Issuer, DateTime.UtcNow),
				IdToken(idpKey, "k1", "other-client", Issuer, DateTime.UtcNow),
				IdToken(idpKey, "k1", ClientId, "https://other.test/", DateTime.UtcNow),
				IdToken(idpKey, "k1", ClientId, Issuer, DateTime.UtcNow.AddHours(-2)),
				IdToken(idpKey, "k2", ClientId, Issuer, DateTime.UtcNow),
				IdToken(idpKey, null, ClientId, Issuer, DateTime.UtcNow)
			};

			// Each token must be rejected with no session created, after exactly one JWKS fetch.
			foreach (var token in tokens)
			{
				idp.IdToken = token;
				// Reset for each token so the count covers this token alone, including one whose
				// kid is not published or is missing.
				idp.JwksRequests = 0;
				var actions = new IdpServerActions(idp.Url);
				new OidcResultHandler(actions).ProcessAuthResponse(Get("?code=c0de&state=s1"));

				Assert.Equal(1, idp.JwksRequests);
				Assert.Null(actions.SessionLoginId);
			}
		}

		/// <summary>
		/// Builds an https GET request on localhost with the given query string; an empty string
		/// gives a request with no query.
		/// </summary>
		private static HttpContext Get(string query)
		{
			var context = new DefaultHttpContext();
			context.Request.Method = "GET";
			context.Request.Scheme = "https";
			context.Request.Host = new HostString("localhost");
			context.Request.QueryString = new QueryString(query);
			return context;
		}

		/// <summary>
		/// With SetDefaultTimesOnTokenCreation off, nbf, exp and iat are exactly issued minus one
		/// minute, issued plus ten minutes, and issued; a token issued two hours ago therefore
		/// expired an hour and fifty minutes earlier. A null keyId leaves the token without a kid.
		/// </summary>
		private static string IdToken(RSA key, string keyId, string audience, string issuer, DateTime issued)
		{
			var credentials = new SigningCredentials(new RsaSecurityKey(key) { KeyId = keyId }, SecurityAlgorithms.RsaSha256);
			// The email claim is the external login that IdpServerActions maps to jdoe.
			var claims = new ClaimsIdentity(new[] { new Claim("sub", "248289761001"), new Claim("email", "jdoe@idp.test") });
			var handler = new JwtSecurityTokenHandler { SetDefaultTimesOnTokenCreation = false };
			return handler.WriteToken(handler.CreateJwtSecurityToken(issuer, audience, claims, issued.AddMinutes(-1), issued.AddMinutes(10), issued, credentials));
		}

		// the sign-in service: token endpoint (code -> tokens) and the JWKS document with the public key under kid "k1"
		private class IdentityProvider : IDisposable
		{
			private readonly HttpListener listener = new HttpListener();
			private readonly string jwks;
			public readonly string Url;
			/// <summary>
			/// Volatile because the serving thread reads IdToken and writes TokenRequest while the
			/// test thread does the reverse.
			/// </summary>
			public volatile string IdToken;
			public volatile string TokenRequest;
			/// <summary>
			/// Incremented with Interlocked on the serving thread; the test sets it back to zero
			/// between tokens.
			/// </summary>
			public int JwksRequests;

			public IdentityProvider(RSA key)
			{
				// Only the public parameters are exported; the modulus and exponent are
				// base64url-encoded, as a JWK requires.
				var p = key.ExportParameters(false);
				jwks = JsonConvert.SerializeObject(new { keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = "k1",
					n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });

				// Port 0 makes the system choose a free port, which is read and released just
				// before HttpListener claims it.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
				probe.Stop();
				listener.Prefixes.Add(Url);
				listener.Start();
				// A background thread, so it cannot keep the test process alive.
				new Thread(Serve) { IsBackground = true }.Start();
			}

			private void Serve()
			{
				while (listener.IsListening)
				{
					HttpListenerContext c;
					try { c = listener.GetContext(); } catch (Exception) { return; }

					string body;
					// POST to /token answers with the token response, /jwks with the key set, and
					// any other request gets 404 with an empty body.
					if (c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/token")
					{
						// The whole request body is kept for the tests' substring checks.
						TokenRequest = new StreamReader(c.Request.InputStream).ReadToEnd();
						body = JsonConvert.SerializeObject(new { access_token = "at", token_type = "Bearer", expires_in = 3600, id_token = IdToken });
					}
					else if (c.Request.Url.AbsolutePath == "/jwks")
					{
						Interlocked.Increment(ref JwksRequests);
						body = jwks;
					}
					else
					{
						c.Response.StatusCode = 404;
						body = "";
					}
					var bytes = Encoding.UTF8.GetBytes(body);
					c.Response.ContentType = "application/json";
					c.Response.OutputStream.Write(bytes, 0, bytes.Length);
					c.Response.Close();
				}
			}

			public void Dispose() => listener.Close();
		}

		// the farm's configuration server as the handler sees it: one tenant, one OIDC provider, one mapped user
		private class IdpServerActions : ISsoResponseServerActions
		{
			private readonly string idpUrl;
			private readonly string clientSecret;
			/// <summary>
			/// Set only when the handler asks for a session; it stays null when the token is
			/// refused.
			/// </summary>
			public string SessionLoginId;

			public IdpServerActions(string idpUrl, string clientSecret = "secret")
			{
				this.idpUrl = idpUrl;
				this.clientSecret = clientSecret;
			}

			public string GetTenantIdByUrl(Uri url) => "tenant1";

			public KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType,
				string emailForExistingProfile = null, string providerName = null)
				=> externalLoginId == "jdoe@idp.test" ? new KeyValuePair<string, SsoLogin>("jdoe", new SsoLogin(externalLoginId, "oidc")) : default;

			public HeatAuthStatus AuthenticateAndCreateSession(string saasLoginId, SsoLogin ssoLogin, string ssoSessionIndex, SsoLoginParameters p, HttpContext context)
			{
				SessionLoginId = saasLoginId;
				return new HeatAuthStatus(true, saasLoginId, "Admin");
			}

			/// <summary>
			/// Points the token and JWKS URLs at the in-process provider and expects the client id
			/// and issuer that IdToken uses.
			/// </summary>
			public SsoProviderRecord GetAuthProviderByName(string tenantId, string providerName) => new OidcProviderRecord
			{
				Name = "oidc", ProviderType = ExternalAuthenticationType.Oidc, Url = idpUrl, OIDCClientId = ClientId, OIDCClientSecret = clientSecret,
				OIDCTokenUrl = idpUrl + "token", OidcCertificateUrl = idpUrl + "jwks", OidcCertificateIssuer = Issuer
			};

			public string[] GetIdentityInitiatedProviderNames(string tenantId) => new[] { "oidc" };

			/// <summary>
			/// Provisions no user: the result carries only the provider.
			/// </summary>
			public HeatUserLookupResult AutoProvisionUser(string tenantId, string externalLoginId, AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger)
				=> new HeatUserLookupResult { Provider = providerInfo };
		}
	}
}
