/*
 * Checks that an explicit logout fills in the logout columns of the session's row in the logon
 * history table. The test signs in Admin through ConfigServiceStandIn, records the login with a
 * unique user agent, logs out through AccountService, and then finds the row by that agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security.SecurityHistory;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Account;
using HttpCookie = DataLayer.HttpCookie;
using Xunit;

namespace SaaS.Tests.Session
{
	// the logon history of a session (Bradalin_ops_logon_history, its tinyint LoginType/LogoutType read as SQL Server's byte)
	public class LogonHistoryTests
	{
		[Fact]
		public void LogoutWritesTheLogoutTimeAndTypeIntoTheSessionsHistoryRow()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());
			// The GUID makes the agent unique, so Single() finds exactly this run's row even when
			// earlier runs left rows behind.
			string agent = "LogonHistoryTests " + Guid.NewGuid().ToString("N");
			SecurityHistoryController.OnLogin(TenantData.Tenant(), auth.SessionId, "Admin", "127.0.0.1", LoginType.LogIn, context.CurrentRole(), 0, null, auth.TenantId, true, agent);
			// Five seconds of slack on each side let the stored logout time differ slightly from
			// the test's clock.
			var before = DateTime.UtcNow.AddSeconds(-5);

			new AccountService().Logout(context, new List<HttpCookie>(), "/", true);

			using (var connection = new Connection(TenantData.Tenant()))
			using (var query = new Query((ObjectTableMap)null) { Connection = connection })
			{
				query.AddTable("Bradalin_ops_logon_history");
				query.AddFields("LoginType", "LogoutType", "LogoutTime", "LogoutTypeDisplay");
				query.AddWhere(r => r.tf["UserAgent"] == (DataValue)agent);
				// Values come back in the order the asserts index them: 0 LoginType, 1 LogoutType,
				// 2 LogoutTypeDisplay, 3 LogoutTime.
				var row = query.Select(r => new[] { "LoginType", "LogoutType", "LogoutTypeDisplay", "LogoutTime" }.Select(f => r.tf[f].GetValue()).ToArray()).Single();
				// Assert.Equal compares as object here, so a boxed enum would not equal the boxed
				// byte; the expected values are cast to byte.
				Assert.Equal((byte)LoginType.LogIn, row[0]);
				Assert.Equal((byte)LogoutType.Explicit, row[1]);
				Assert.Equal("Explicit", row[2]);
				Assert.InRange((DateTime)row[3], before, DateTime.UtcNow.AddSeconds(5));
			}
		}
	}
}
