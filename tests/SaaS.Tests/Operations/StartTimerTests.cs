/*
 * Checks that removing a tenant's expired sessions drops only those whose expiration has passed.
 * Two sessions are opened for the same user, one has its expiration set five minutes in the past
 * directly in the table, then the removal runs and both the user's session list and the
 * expired-session query are checked.
 */
using System;
using CentralConfig.StandIn;
using DataLayer;
using SaaS.Tests.Session;
using Xunit;

namespace SaaS.Tests.Operations
{
	// the work of the expired-sessions timer that Application_Start sets (Global.CleanUpExpiredSessions: the farm's
	// RemoveAllExpiredSessions, then ODB.GetExpiredSessions); Global's type initializer needs the served web configuration
	public class StartTimerTests
	{
		[Fact]
		public void ExpiredSessionsCleanUpRemovesOnlyTheExpiredSessionOfTheTenant()
		{
			var expired = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			var live = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			using (var connection = new Connection(TenantData.Tenant()))
			using (var update = new Update("Frs_ops_session_secondary_key") { Connection = connection })
			{
				// Expiration is stored as UTC ticks, so five minutes before now makes this session
				// expired.
				update.SetValue("Expiration", DateTime.UtcNow.AddMinutes(-5).Ticks);
				update.AddWhere(r => r.tf["SessionId"] == expired.SessionId);
				update.Execute();
			}

			ConfigServiceStandIn.Instance.RemoveAllExpiredSessions("localhost");

			var sessions = ConfigServiceStandIn.Instance.GetUserSessions("localhost", "Admin");
			Assert.DoesNotContain(expired.SessionId, sessions);
			Assert.Contains(live.SessionId, sessions);
			// The removed session is also gone from the expired-session list.
			Assert.DoesNotContain(expired.SessionId, ODB.GetExpiredSessions("localhost"));
		}
	}
}
