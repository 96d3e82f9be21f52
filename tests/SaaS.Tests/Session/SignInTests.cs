/*
 * Signs in through ConfigServiceStandIn and checks the result against the tenant database. A good
 * password gives Success, a session key of the tenant id, the session id and 1 joined by #, and a
 * session row for Admin whose hash is valid. A wrong password gives AccessDenied, no session id,
 * and the message the exception class shows for that status. The last test signs in a newly added
 * user and reads additional values of its record through Authorization.
 */
using CentralConfig.Contract;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using Xunit;

namespace SaaS.Tests.Session
{
	// the farm's sign-in (the configuration stand-in of App.config) over the seeded tenant database that tools/test.sh starts
	public class SignInTests
	{
		[Fact]
		public void GoodPasswordOpensASessionInTheTenantDatabase()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);

			Assert.Equal(AuthenticationStatus.Success, auth.AuthenticationStatus);
			Assert.Equal("localhost#" + auth.SessionId + "#1", auth.SessionKey);
			// The row is read with connection parameters built from the sign-in answer itself, so
			// those parameters must also reach the tenant database.
			var row = SessionInfo.Select(auth.TenantId, auth.SessionId, new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId));
			Assert.Equal("Admin", row.LoginId);
			Assert.True(row.IsHashValid());
		}

		[Fact]
		public void WrongPasswordIsRefusedWithoutASession()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#12345", "localhost", "0", null);

			Assert.Equal(AuthenticationStatus.AccessDenied, auth.AuthenticationStatus);
			Assert.Null(auth.SessionId);
			Assert.Equal("Access denied.", new ValidateSessionException(auth.AuthenticationStatus).Message);
		}

		[Fact]
		public void ASignedInUsersCacheEntryHoldsTheIdsOfTheEmployeesValidatedFields()
		{
			// The login changes on each run while the RecId stays fixed, so Replace overwrites the
			// same Profile row under a new name.
			string login = "CacheUser" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			TenantData.AddUser("7C7C7C7C7C7C7C7C7C7C7C7C7C7C7C7C", login, "Cache#1234");
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion(login, "Cache#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new Microsoft.AspNetCore.Http.DefaultHttpContext());

			// what the click-to-call plug-in's configuration asks (IpcmConfigStorage.IsUserIPCMEnabled)
			Assert.Equal(TenantData.ActiveStatus, Authorization.GetCurrentUserAdditionalValue(context, "Status"));
			// AddUser sets no IPCMLoginID, so the value comes back null.
			Assert.Null(Authorization.GetCurrentUserAdditionalValue(context, "IPCMLoginID"));
		}
	}
}
