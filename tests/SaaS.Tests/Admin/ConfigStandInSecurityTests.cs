/*
 * Checks that security settings saved through the admin controllers are what the configuration
 * service answers: account locking, concurrent session limits, session timeout with logout on
 * expiry, and framing, plus the external logins it holds for a user. Each test that changes a
 * setting restores it in a finally block, with the Empty configuration or the default values, so
 * the tenant is left as the other tests expect.
 */
using System.Linq;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.APIKeys;
using HEAT.Legacy.Authentication.Sso;
using SaaS.WebUI;
using SaaS.WebUI.AdminUI.Controllers.Security;
using Xunit;

namespace SaaS.Tests.Admin
{
	// what SecurityAndSession.asmx saves in the tenant database (account locking, concurrent sessions) as the configuration service answers it back
	public class ConfigStandInSecurityTests
	{
		private const string Tenant = AdminSession.TenantId;

		/// <summary>
		/// The shared instance, so settings saved through the controllers can be read back here.
		/// </summary>
		private static ConfigServiceStandIn Config => ConfigServiceStandIn.Instance;

		/// <summary>
		/// Enabled locking with a soft lock after 2 failures, a hard lock after 3 and a soft lock
		/// period of 10. The first test reads these numbers back.
		/// </summary>
		private static AccountLockingConfiguration Locking(string apiKeyId) =>
			new AccountLockingConfiguration { Enabled = true, APIKeyId = apiKeyId, SoftLockAttempts = 2, HardLockAttempts = 3, SoftLockPeriod = 10 };

		[Fact]
		public void SavedAccountLockingLocksUser2AfterWrongPasswordsUntilUnlocked()
		{
			var session = AdminSession.Admin();
			// the key the farm signs in with to record locks (Admin in the Administrator role), as AdminAPIKeys.asmx/InsertAPIKey saves it
			var key = new APIKeyData { Description = "account locking", UserRecId = "9EA1D7D2354FC02F4084680A999C5056", RoleRecId = "D16E61FC5987BBBBB7D07B3DAB5002AD", GroupName = "Account locking" };
			// The insert fills key.RecId, which the locking configuration then names.
			APIKeysManagement.InsertAPIKey(key, session);
			try
			{
				AccountLockingController.SetAccountLockingConfiguration(session, new ChangeLogState(), Locking(key.RecId));
				var config = AccountLockingController.GetAccountLockingConfiguration(Tenant, new AccountLockingProvider(Config, Tenant));
				Assert.True(config.Enabled);
				Assert.Equal(new[] { 2, 3, 10 }, new[] { config.SoftLockAttempts, config.HardLockAttempts, config.SoftLockPeriod });

				var info = new AccountLockInfo("User2");
				// With SoftLockAttempts 2, the first failure passes AccessDenied straight through.
				// The second reaches the limit, answers AccountTemporarilyLocked and records a
				// soft lock.
				Assert.Equal(AuthenticationStatus.AccessDenied, AccountLockingController.PostAuthenticate(AuthenticationStatus.AccessDenied, info, config, session));
				Assert.Equal(AuthenticationStatus.AccountTemporarilyLocked, AccountLockingController.PostAuthenticate(AuthenticationStatus.AccessDenied, info, config, session));
				Assert.Contains(Config.GetLockedUsers(Tenant), u => u.LoginId == "User2" && u.LockType == LockType.Soft);

				// The third failure reaches HardLockAttempts of 3.
				AccountLockingController.PostAuthenticate(AuthenticationStatus.AccessDenied, info, config, session);
				// hard locked: refused before the password is checked
				Assert.Equal(AuthenticationStatus.AccountPermanentlyLocked, AccountLockingController.PreAuthenticate(Config.GetLockedUsers(Tenant).Single(u => u.LoginId == "User2")));

				AccountLockingController.UnlockAccount(new AccountLockInfo("User2"), session);
				Assert.DoesNotContain(Config.GetLockedUsers(Tenant), u => u.LoginId == "User2");
			}
			finally
			{
				AccountLockingController.SetAccountLockingConfiguration(session, new ChangeLogState(), AccountLockingConfiguration.Empty);
			}
		}

		[Fact]
		public void LockingWithAnUnknownApiKeyReadsBackDisabled()
		{
			var session = AdminSession.Admin();
			try
			{
				// With a key id the tenant has no API key for, the saved configuration reads back
				// disabled but keeps its attempt counts.
				AccountLockingController.SetAccountLockingConfiguration(session, new ChangeLogState(), Locking("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF") /* the DSM integration's own key is all zeros */);
				var config = Config.GetAccountLockingConfiguration(Tenant);
				Assert.False(config.Enabled);
				Assert.Equal(2, config.SoftLockAttempts);
			}
			finally
			{
				AccountLockingController.SetAccountLockingConfiguration(session, new ChangeLogState(), AccountLockingConfiguration.Empty);
			}
		}

		[Fact]
		public void SavedConcurrentSessionLimitIsReadBackAndRefusesASecondSignIn()
		{
			var session = AdminSession.Admin();
			// Set before the try, so the finally always has something to restore: one session for
			// non-privileged users.
			ConcurrentSessionController.SetConcurrentSessionConfiguration(session, new ChangeLogState(), new ConcurrentSessionConfiguration { ConcSessionNonPrivilegedUser = 1 });
			try
			{
				Assert.Equal(1, SecurityAndSessionController.GetSecurityAndSessionSettings(session).ConcurrentSessionConfiguration.ConcSessionNonPrivilegedUser);

				Assert.Equal(AuthenticationStatus.Success, Config.AuthenticateUserWithBuildVersion("User2", "User#1234", Tenant, "0", null).AuthenticationStatus);
				// The first sign-in takes the only allowed session, so the second one is refused.
				Assert.Equal(AuthenticationStatus.MaximumConcurrentSessionReached, Config.AuthenticateUserWithBuildVersion("User2", "User#1234", Tenant, "0", null).AuthenticationStatus);
			}
			finally
			{
				ConcurrentSessionController.SetConcurrentSessionConfiguration(session, new ChangeLogState(), ConcurrentSessionConfiguration.Empty);
				// The sign-ins left sessions open for User2. They are removed so later sign-ins
				// aren't refused.
				foreach (var sessionId in Config.GetUserSessions(Tenant, "User2"))
				{
					Config.RemoveSession(Tenant, sessionId);
				}
			}
		}

		[Fact]
		public void TheUsersExternalLoginsOfOneProviderTypeAreAnswered()
		{
			var logins = Config.GetUserExternalLogins(Tenant, "User1", ExternalAuthenticationType.SAML);

			// Logins are filtered by provider type. Each joined string holds no ';', so each type
			// answers exactly one login.
			Assert.Equal("user1@idp.test TestIdp", string.Join(";", logins.Select(l => l.LoginId + " " + l.ProviderName)));
			Assert.Equal("http://127.0.0.1:8198/openid/user1 TestOpenId",
				string.Join(";", Config.GetUserExternalLogins(Tenant, "User1", ExternalAuthenticationType.OpenID).Select(l => l.LoginId + " " + l.ProviderName)));
		}

		[Fact]
		public void TenantTimeoutAndLogoutOnExpiryAreKeptInTheTenantSettings()
		{
			var session = AdminSession.Admin();
			try
			{
				// Saving a timeout of 45 with logout on, then 30 with it off, shows that the flag
				// follows each save.
				AccountLockingController.SetSessionTimeout(45, session, true);
				Assert.True(AccountLockingController.LogoutOnSessionExpiry(session));
				AccountLockingController.SetSessionTimeout(30, session, false);
				Assert.False(AccountLockingController.LogoutOnSessionExpiry(session));
			}
			finally
			{
				AccountLockingController.SetSessionTimeout(30, session, false);
			}
		}

		[Fact]
		public void SavedFramingIsWhatTheConfigurationServiceAnswers()
		{
			var session = AdminSession.Admin();
			try
			{
				SecurityAdministration.SetFramingConfiguration(session, new ChangeLogState(), true);
				Assert.True(Config.GetFramingConfiguration(Tenant));
				SecurityAdministration.SetFramingConfiguration(session, new ChangeLogState(), false);
				Assert.False(Config.GetFramingConfiguration(Tenant));
				// A tenant the service doesn't know answers false rather than throwing.
				Assert.False(Config.GetFramingConfiguration("no-such-tenant"));
			}
			finally
			{
				SecurityAdministration.SetFramingConfiguration(session, new ChangeLogState(), false);
			}
		}
	}
}
