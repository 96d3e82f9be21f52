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
				update.SetValue("RenewStart", DateTime.UtcNow.AddMinutes(-1).Ticks);
				update.SetValue("Expiration", DateTime.UtcNow.AddMinutes(1).Ticks);
				update.AddWhere(r => r.tf["SessionId"] == auth.SessionId);
				update.Execute();
			}

			var renewed = ConfigServiceStandIn.Instance.GetCredentialsWithBuildVersion(auth.SessionKey, "0");

			var after = SessionInfo.Select("localhost", auth.SessionId, TenantData.Tenant());
			Assert.Equal(AuthenticationStatus.Success, renewed.AuthenticationStatus);
			Assert.True(after.KeyInfo.Expiration > DateTime.UtcNow.AddMinutes(10));
			Assert.False(after.NeedRenew);
			Assert.Equal(before.KeyInfo.Version + 1, after.KeyInfo.Version);
		}

		[Fact]
		public void LogoutRemovesTheSessionSoItsKeyNoLongerAnswers()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());
			Assert.Contains(auth.SessionId, ConfigServiceStandIn.Instance.GetUserSessions("localhost", "Admin"));

			var next = new AccountService().Logout(context, new List<HttpCookie>(), "/", true);

			Assert.Equal("/", next);
			Assert.DoesNotContain(auth.SessionId, ConfigServiceStandIn.Instance.GetUserSessions("localhost", "Admin"));
			Assert.Equal(AuthenticationStatus.SessionNotFound, ConfigServiceStandIn.Instance.GetCredentialsWithBuildVersion(auth.SessionKey, "0").AuthenticationStatus);
		}
	}
}
