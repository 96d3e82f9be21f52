/*
 * Covers the OWIN sign-in pipeline and the guest welcome mail. Token signs a JWT for subject Admin
 * and tenant localhost with the test certificate; CallWithBearer builds a pipeline with the
 * authentication builder's Register and sends one bearer request, capturing the access token
 * handed out and the subject the cookie identity was created for. Further tests check that paths
 * mapped after the sign-in are reached with and without a bearer token, that the session store
 * drops a ticket that has expired at clean-up, that the welcome mail goes out only when the guest
 * has an address, and that a farm administrator the configuration service does not know is not
 * signed in.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CentralConfig.StandIn;
using DataLayer;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Security;
using Owin;
using SaaS.ComponentConfigDefinition;
using Uno.Authentication.CentralConfigSession;
using Uno.Authentication.Middleware;
using Uno.Authentication.Middleware.Cookies;
using Xunit;

namespace SaaS.Tests.Session
{
	// the OWIN sign-in against the identity server (bearer tokens, cookie session tickets kept by the configuration
	// service); the guest's welcome mail of the self-registration settings (22-signin3.sql)
	public class IdentityServerAndGuestMailTests
	{
		/// <summary>
		/// The tokens are issued under this authority and the pipeline is given the same one, so
		/// the two match.
		/// </summary>
		private const string Authority = "http://localhost/OIDC";
		/// <summary>
		/// Id of the e-mail quick action that WelcomeGuest prepares and runs on the new employee.
		/// </summary>
		private const string WelcomeGuestAction = "5b8e2d4c-1a7f-4c3e-9b6d-2e4f6a8c0d1e";

		/// <summary>
		/// Loads the test certificate from the Sso folder beside the test assembly with its private
		/// key exportable; the same certificate signs the tokens and verifies them.
		/// </summary>
		private static X509Certificate2 Certificate() => new X509Certificate2(
			Path.Combine(Path.GetDirectoryName(typeof(IdentityServerAndGuestMailTests).Assembly.Location), "Sso", "idp-test.pfx"), "test",
			X509KeyStorageFlags.Exportable);

		/// <summary>
		/// Valid from now for ten minutes, with no audience and no not-before time.
		/// </summary>
		private static string Token(X509Certificate2 signer) => new JwtSecurityTokenHandler().CreateEncodedJwt(Authority, null,
			new ClaimsIdentity(new[] { new Claim("sub", "Admin"), new Claim("tenant_id", "localhost") }), null, DateTime.UtcNow.AddMinutes(10),
			DateTime.UtcNow, new X509SigningCredentials(signer));

		private static async Task<(int Status, string AccessToken, string CreatedFor)> CallWithBearer(string token)
		{
			// Set from inside the pipeline: accessToken by the OAuth branch, createdFor by
			// OnIdentityCreated; both stay null when the request is not signed in.
			string accessToken = null, createdFor = null;
			var app = new AppBuilder();
			// as the System.Web host gives the cookie middleware (Mono has no DPAPI)
			app.Properties["security.DataProtectionProvider"] = (Func<string[], Tuple<Func<byte[], byte[]>, Func<byte[], byte[]>>>)(
				purposes => Tuple.Create<Func<byte[], byte[]>, Func<byte[], byte[]>>(b => b, b => b));
			HeatOwinAuthBuilder.Register(app, new HeatOwinOptions
			{
				AuthorityUrlFactory = r => Authority,
				AccessToken = new InitAccessTokenRetrieveOptions(),
				BearerAuth = new InitBearerSessionOptions { SignatureVerificationCertificateFactory = r => Certificate() },
				Cookies = new InitCookieSessionOptions { OnIdentityCreated = (c, identity) => createdFor = identity.FindFirst("sub")?.Value },
				RegisterForOAuthFlow = oauth => oauth.Run(async c => accessToken = c.Authentication.User?.Identity?.IsAuthenticated == true
					? await HeatOwinAuthBuilder.AuthConfig.AccessTokenClient.GetAccessToken(c)
					: null)
			});
			// Build composes the registered middleware into one function over the OWIN environment
			// dictionary.
			var run = (Func<IDictionary<string, object>, Task>)app.Build(typeof(Func<IDictionary<string, object>, Task>));
			var context = new OwinContext();
			context.Request.Method = "GET";
			context.Request.Path = new Microsoft.Owin.PathString("/Handlers/GetAccessToken.ashx");
			context.Request.Headers["Authorization"] = "Bearer " + token;
			context.Response.Body = new MemoryStream();
			await run(context.Environment);
			return (context.Response.StatusCode, accessToken, createdFor);
		}

		[Fact]
		public async Task BearerAndBrowserRequestsGoOnToWhatTheApplicationMapsAfterTheSignIn()
		{
			var reached = new List<string>();
			var app = new AppBuilder();
			app.Properties["security.DataProtectionProvider"] = (Func<string[], Tuple<Func<byte[], byte[]>, Func<byte[], byte[]>>>)(
				purposes => Tuple.Create<Func<byte[], byte[]>, Func<byte[], byte[]>>(b => b, b => b));
			HeatOwinAuthBuilder.Register(app, new HeatOwinOptions
			{
				AuthorityUrlFactory = r => Authority,
				BearerAuth = new InitBearerSessionOptions { SignatureVerificationCertificateFactory = r => Certificate() },
				Cookies = new InitCookieSessionOptions()
			});
			// Mapped after Register: records the signed-in user's name, or browser when there is
			// none.
			app.Map("/OIDC", oidc => oidc.Run(c => { reached.Add(c.Request.User?.Identity?.Name ?? "browser"); return Task.FromResult(0); }));
			var run = (Func<IDictionary<string, object>, Task>)app.Build(typeof(Func<IDictionary<string, object>, Task>));
			// One request with a bearer token and one whose Authorization header is null.
			foreach (var authorization in new[] { "Bearer " + Token(Certificate()), null })
			{
				var context = new OwinContext();
				context.Request.Method = "GET";
				context.Request.Path = new Microsoft.Owin.PathString("/OIDC/ForgotPassword");
				context.Request.Headers["Authorization"] = authorization;
				context.Environment["server.OnSendingHeaders"] = (Action<Action<object>, object>)((callback, state) => { }); // as the host gives the cookie middleware
				context.Response.Body = new MemoryStream();
				await run(context.Environment);
			}

			// Both requests must reach the mapped branch, the bearer one signed in as Admin and
			// the other anonymous, so the sign-in stops neither.
			Assert.Equal(new[] { "Admin", "browser" }, reached);
		}

		[Fact]
		public async Task BearerTokenOfTheIdentityServerSignsInAndIsTheAccessToken()
		{
			string token = Token(Certificate());

			var signedIn = await CallWithBearer(token);
			// Keeps the header and payload but replaces the signature segment, so verification
			// against the certificate fails.
			var forged = await CallWithBearer(token.Substring(0, token.LastIndexOf('.') + 1) + "AAAA");

			// The valid token is handed back as the access token and creates the cookie identity
			// for Admin; the bad signature still gets 200, but with no sign-in.
			Assert.Equal((200, token, "Admin"), signedIn);
			Assert.Equal((200, (string)null, (string)null), forged);
		}

		[Fact]
		public async Task CookieSessionTicketIsKeptUntilTheTokenCleanUpDropsItAfterExpiry()
		{
			var store = new CentralConfigSessionStore(null, new CentralConfigSessionStoreOptions { ConnectionRegistry = new OdbConnectionRegistry() });
			var ticket = new AuthenticationTicket(new ClaimsIdentity(new[] { new Claim("sub", "Admin") }, "Cookies"),
				new AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(20) });

			// StoreAsync returns the key under which the ticket is read back and renewed.
			string key = await store.StoreAsync(ticket);
			string kept = (await store.RetrieveAsync(key))?.Identity.FindFirst("sub")?.Value;
			// Renewing with an expiry a minute in the past leaves the stored ticket expired, so
			// the token clean-up removes it and the next read returns null.
			ticket.Properties.ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
			await store.RenewAsync(key, ticket);
			ConfigServiceStandIn.Instance.CleanUpOpenIDTokens();

			Assert.Equal("Admin", kept);
			Assert.Null(await store.RetrieveAsync(key));
		}

		[Fact]
		public void WelcomeMailOfANewGuestCarriesLoginAndPasswordAndOneWithoutAddressIsRefused()
		{
			// as Global's start: the tenant's configuration names the password hash algorithm
			var tenantById = MetaDataDefinition.TenantUtility.GetActiveTenantById;
			// The previous delegate is kept and put back in finally, so the replacement does not
			// outlast this test.
			MetaDataDefinition.TenantUtility.GetActiveTenantById = ConfigServiceStandIn.Instance.GetActiveTenantById;
			try
			{
				var context = SaaS.Tests.Admin.AdminSession.Admin();
				string mailFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "mail");
				Directory.CreateDirectory(mailFolder);
				// Files already there are remembered so the one new mail can be picked out; only
				// the first guest has an address, so exactly one new file is expected.
				var before = new HashSet<string>(Directory.GetFiles(mailFolder));

				var mailed = WelcomeGuest(context, "mailguest", "mailguest@example.test");
				var unmailed = WelcomeGuest(context, "nomailguest", null);

				string mail = File.ReadAllText(Directory.GetFiles(mailFolder).Single(f => !before.Contains(f)));
				Assert.False(mailed.errors.HasErrors());
				Assert.Contains("To: mailguest@example.test", mail);
				Assert.Contains("Your login is mailguest and your password is Guest#1234.", mail);
				// Without an address the quick action records an error instead of sending a mail.
				Assert.Equal("The e-mail quick action 'Welcome guest' has no recipient.", unmailed.errors.errorMessages.Single());
			}
			finally
			{
				MetaDataDefinition.TenantUtility.GetActiveTenantById = tenantById;
			}
		}

		[Fact]
		public void FarmAdministratorIsNotSignedInWhereTheConfigurationServiceKnowsNone()
		{
			var cookies = new List<System.Web.HttpCookie>();

			Assert.False(SaaS.WebUI.Services.SessionController.AuthenticateFRSAdmin("farm.admin@example.test", "Farm#1234", null, cookies, "/"));
			// No cookie is added when the sign-in fails.
			Assert.Empty(cookies);
		}

		// as SelfRegistrationController.RegisterGuestUser: the new employee, then the settings' e-mail quick action on it (not committed)
		private static SaveAndActionResponse WelcomeGuest(ISessionContext context, string login, string email)
		{
			var response = new SaveAndActionResponse();
			using (var transaction = new ObjectTransaction(context))
			{
				// One new RecId is used both for the employee insert and for the quick action on
				// that record.
				string recId = global::DataLayer.DataModel.GetNewRecordId();
				// Keys are matched without regard to case, so field names given in any case still
				// reach their fields.
				var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
				{
					{ "FirstName", "Mail" }, { "LastName", "Guest" }, { "LoginID", login }, { "PrimaryEmail", email },
					{ "IsInternalAuth", true }, { "InternalAuthPasswd", "Guest#1234" }
				};
				transaction.AddInsert(true, "Profile#Employee", recId, values, response.errors);
				// Prepare loads the quick action by its id for the new record; AddObjectOp adds an
				// operation on the action's table for that record, and ExecuteQuickAction runs the
				// action on it, with errors landing in the response.
				SystemActionDef action = new ExecuteAction().Prepare(transaction, recId, WelcomeGuestAction);
				var op = transaction.AddObjectOp(action.ActionDef.TableRef, recId);
				transaction.ExecuteQuickAction(false, op.Id, action, response, new List<object[]>(), null);
			}
			return response;
		}
	}
}
