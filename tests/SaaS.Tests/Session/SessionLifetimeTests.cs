/*
 * Covers renewal and logout of a session through ConfigServiceStandIn. The renewal tests sign in
 * Admin and then rewrite the session's secondary key row so that its renew window has begun and it
 * expires in one minute; the next GetCredentialsWithBuildVersion call then renews it. One renewal
 * test reads the row from the database afterwards. The other first reads the session as a request
 * would, then checks that a later read without connection parameters sees the new expiry. The
 * logout tests run AccountService.Logout for a plain session and for one that carries SAML
 * single-logout data, and check the next URL it returns.
 */
using System;
using System.Collections.Generic;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Account;
using HttpCookie = DataLayer.HttpCookie;
using Xunit;

namespace SaaS.Tests.Session
{
	// the farm's side of renewing a session and of logging out, on the session rows of the tenant database
	public class SessionLifetimeTests
	{
		[Fact]
		public void RenewalMovesTheExpiryOfALiveSessionOn()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			var before = SessionInfo.Select("localhost", auth.SessionId, TenantData.Tenant());
			using (var connection = new Connection(TenantData.Tenant()))
			using (var update = new Update("Frs_ops_session_secondary_key") { Connection = connection })
			{
				// A RenewStart one minute ago and an Expiration one minute ahead put the live
				// session inside its renewal window; both are stored as DateTime ticks.
				update.SetValue("RenewStart", DateTime.UtcNow.AddMinutes(-1).Ticks);
				update.SetValue("Expiration", DateTime.UtcNow.AddMinutes(1).Ticks);
				update.AddWhere(r => r.tf["SessionId"] == auth.SessionId);
				update.Execute();
			}

			var renewed = ConfigServiceStandIn.Instance.GetCredentialsWithBuildVersion(auth.SessionKey, "0");

			var after = SessionInfo.Select("localhost", auth.SessionId, TenantData.Tenant());
			Assert.Equal(AuthenticationStatus.Success, renewed.AuthenticationStatus);
			// Ten minutes is well past the one-minute expiry written above, so this shows the
			// expiry was moved rather than left.
			Assert.True(after.KeyInfo.Expiration > DateTime.UtcNow.AddMinutes(10));
			Assert.False(after.NeedRenew);
			// Renewal also raises the key version by exactly one.
			Assert.Equal(before.KeyInfo.Version + 1, after.KeyInfo.Version);
		}

		[Fact]
		public void AfterRenewalTheRequestsSessionReadAnswersTheRenewedExpiry()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			using (var connection = new Connection(TenantData.Tenant()))
			using (var update = new Update("Frs_ops_session_secondary_key") { Connection = connection })
			{
				update.SetValue("RenewStart", DateTime.UtcNow.AddMinutes(-1).Ticks);
				update.SetValue("Expiration", DateTime.UtcNow.AddMinutes(1).Ticks);
				update.AddWhere(r => r.tf["SessionId"] == auth.SessionId);
				update.Execute();
			}
			// This read happens before the renewal, so the final assert shows that a later read
			// reflects the renewal and not what was read here.
			SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false); // as a request reads the session before it is renewed

			ConfigServiceStandIn.Instance.GetCredentialsWithBuildVersion(auth.SessionKey, "0");

			// as SessionContext reads the session of each request
			Assert.True(SessionInfo.Get(auth.TenantId, auth.SessionId).KeyInfo.Expiration > DateTime.UtcNow.AddMinutes(10));
		}

		[Fact]
		public void LogoutRemovesTheSessionSoItsKeyNoLongerAnswers()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());
			// The session must be listed first, so that the DoesNotContain after logout shows a
			// real removal.
			Assert.Contains(auth.SessionId, ConfigServiceStandIn.Instance.GetUserSessions("localhost", "Admin"));

			var next = new AccountService().Logout(context, new List<HttpCookie>(), "/", true);

			Assert.Equal("/", next);
			Assert.DoesNotContain(auth.SessionId, ConfigServiceStandIn.Instance.GetUserSessions("localhost", "Admin"));
			Assert.Equal(AuthenticationStatus.SessionNotFound, ConfigServiceStandIn.Instance.GetCredentialsWithBuildVersion(auth.SessionKey, "0").AuthenticationStatus);
		}

		[Fact]
		public void LogoutOfASamlSessionAnswersTheIdpsSingleLogoutOfThatSession()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			// as the SAML sign-in records the IdP's login and session index on the session
			SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false).Update("UTC", 0, false, "admin@idp.test", "TestIdp", "idx-1");
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60); // App.config is hidden once the System.Web request is made
			// A System.Web context for LogoutWithProvider is current only during the logout and is
			// cleared in finally, so later tests start without one.
			System.Web.HttpContext.Current = SaaS.Tests.SystemWebContext.Create("http://localhost/services/Session.asmx/LogoutWithProvider", "", System.IO.TextWriter.Null);
			try
			{
				var next = new AccountService().Logout(context, new List<HttpCookie>(), "/", true);

				// With SAML data on the session, Logout returns the SAML logout helper URL in
				// request mode instead of the / return path passed in.
				Assert.Equal("/handlers/sso/SamlHttpPostLogoutHelper.ashx?appId=localhost&providerName=TestIdp&ssoLoginId=admin%40idp.test&sessionIndex=idx-1&mode=request", next);
			}
			finally
			{
				System.Web.HttpContext.Current = null;
			}
		}
	}
}
