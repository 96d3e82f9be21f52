using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using Xunit;

namespace SaaS.Tests.Session
{
	// sign-in with an API key of the tenant (Bradalin_data_api_key) for the seeded admin and role
	public class ApiKeySignInTests
	{
		private const string Key = "7A1E2D3C4B5A69788796A5B4C3D2E1F7";

		[Fact]
		public void ActiveKeyOpensOneSessionForItsUserAndRoleAndAnUnknownKeyIsRefused()
		{
			AddKey();

			var first = ConfigServiceStandIn.Instance.AuthenticateWithTenantAPIKey(Key, "127.0.0.1", "tests", "localhost");
			var again = ConfigServiceStandIn.Instance.AuthenticateWithTenantAPIKey(Key, "127.0.0.1", "tests", "localhost");
			var unknown = ConfigServiceStandIn.Instance.AuthenticateWithTenantAPIKey("FFFFFFFF4B5A69788796A5B4C3D2E1F7", "127.0.0.1", "tests", "localhost");

			Assert.Equal(AuthenticationStatus.Success, first.AuthenticationStatus);
			Assert.Equal("Admin", first.LoginId);
			Assert.Equal(first.SessionId, again.SessionId);
			Assert.Equal("Admin", SessionInfo.Select("localhost", first.SessionId, Tenant()).KeyInfo.Role);
			Assert.Equal(AuthenticationStatus.AccessDenied, unknown.AuthenticationStatus);
		}

		private static void AddKey()
		{
			using (var connection = new Connection(Tenant()))
			{
				using (var delete = new Delete("Bradalin_data_api_key") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == Key);
					delete.Execute();
				}

				using (var insert = new Insert("Bradalin_data_api_key") { Connection = connection })
				{
					insert.SetValue("RecId", Key);
					insert.SetValue("Description", "tests");
					insert.SetValue("UserRecId", "9E0E23752DDDD4A29C087F402AB51E48");
					insert.SetValue("RoleRecId", "D149B850534BFFD441FCD63F40BD66F5");
					insert.SetValue("GroupName", "Tests");
					insert.SetValue("Activated", true);
					insert.Execute();
				}
			}
		}

		internal static ConnectionParams Tenant()
		{
			var tenant = ConfigServiceStandIn.Instance.GetTenantRecord("localhost");
			return new ConnectionParams(tenant.ProviderName, tenant.DBConnectionString, false, "localhost");
		}
	}
}
