/*
 * Both tests add the same user with the password Start#1234, sign in through the configuration
 * service and wrap the session in a web session context. The first changes the password in the
 * session: a weak new one throws PasswordPolicyException naming the rules it breaks, a good one
 * returns Ok, and the stored hash then matches it. The second calls the asynchronous external
 * change with a wrong old password and checks that the stored hash still matches the starting one.
 * StoredHash reads the salted hash from the Profile row of the login.
 */
using System.Threading.Tasks;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.SaaS;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace SaaS.Tests.Session
{
	// changing one's password in a session (Session.asmx ChangePassword): the tenant's password policy, then the new hash
	public class ChangePasswordTests
	{
		private const string Login = "PolicyTestUser";

		[Fact]
		public void PolicyRefusesAWeakPasswordAndAGoodOneReplacesTheStoredHash()
		{
			TenantData.AddUser("5E5E5E5E5E5E5E5E5E5E5E5E5E5E5E5E", Login, "Start#1234");
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion(Login, "Start#1234", "localhost", "0", null);
			var session = SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false);
			var context = new SaaS.WebUI.SessionContext(session, new DefaultHttpContext());

			// The password short breaks three rules, fewer than eight characters, no upper case
			// letter and no digit, and the message lists all three in that order.
			var weak = Assert.Throws<PasswordPolicyException>(() => Authentication.ChangePassword("Start#1234", "short", "short", PasswordHashAlgorithm.SHA512, context, null));
			var changed = Authentication.ChangePassword("Start#1234", "Better#5678", "Better#5678", PasswordHashAlgorithm.SHA512, context, null);

			Assert.Equal("Password must be at least 8 characters long, must contain an upper case letter, must contain a digit.", weak.Message);
			Assert.Equal(ChangePasswordResult.Ok, changed.Code);
			// CompareSaltedPassword checks a plain password against the stored salted hash, so the
			// test never needs to know the hash itself.
			Assert.True(PasswordField.CompareSaltedPassword(StoredHash(), "Better#5678"));
		}

		[Fact]
		public async Task AnExternalChangeWithAWrongOldPasswordKeepsTheStoredHash()
		{
			TenantData.AddUser("5E5E5E5E5E5E5E5E5E5E5E5E5E5E5E5E", Login, "Start#1234");
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion(Login, "Start#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());

			var result = await new AuthenticationSaaSAsync().ExternalChangePasswordAsync(context, "Wrong#0000", "Better#5678", "Better#5678", PasswordHashAlgorithm.SHA512);

			// A wrong old password is reported in the result code rather than thrown.
			Assert.Equal(ChangePasswordResult.InvalidOldPassword, result.Code);
			Assert.True(PasswordField.CompareSaltedPassword(StoredHash(), "Start#1234"));
		}

		private static string StoredHash()
		{
			using (var connection = new Connection(TenantData.Tenant()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Profile");
				query.AddField("InternalAuthPasswd");
				query.AddWhere(r => r.tf["LoginID"] == Login);
				// The first Profile row with this login gives the hash; with no such row the
				// method returns null.
				foreach (global::DataLayer.Record record in query)
				{
					return record.tf["InternalAuthPasswd"].GetString();
				}
			}

			return null;
		}
	}
}
