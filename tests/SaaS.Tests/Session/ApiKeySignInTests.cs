/*
 * Stores an activated API key row for the seeded admin user and role, then signs in with the key
 * twice and with an unknown key. Both sign-ins with the stored key must succeed with the same
 * session id, the session's role must be Admin, and the unknown key must be denied.
 */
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
			TenantData.Replace("Bradalin_data_api_key", Key, ("Description", "tests"), ("UserRecId", "9EA1D7D2354FC02F4084680A999C5056"),
				("RoleRecId", "D149B850534BFFD441FCD63F40BD66F5"), ("GroupName", "Tests"), ("Activated", true));

			var first = ConfigServiceStandIn.Instance.AuthenticateWithTenantAPIKey(Key, "127.0.0.1", "tests", "localhost");
			var again = ConfigServiceStandIn.Instance.AuthenticateWithTenantAPIKey(Key, "127.0.0.1", "tests", "localhost");
			// The unknown key differs from the stored one only in its first eight characters.
			var unknown = ConfigServiceStandIn.Instance.AuthenticateWithTenantAPIKey("FFBE735A9544667E0DE99B9BB5A55AB6", "127.0.0.1", "tests", "localhost");

			Assert.Equal(AuthenticationStatus.Success, first.AuthenticationStatus);
			Assert.Equal("Admin", first.LoginId);
			// The second sign-in with the same key reuses the first one's session instead of
			// opening another.
			Assert.Equal(first.SessionId, again.SessionId);
			// The role is read from the session stored under the returned id, not from the sign-in
			// answer.
			Assert.Equal("Admin", SessionInfo.Select("localhost", first.SessionId, TenantData.Tenant()).KeyInfo.Role);
			Assert.Equal(AuthenticationStatus.AccessDenied, unknown.AuthenticationStatus);
		}
	}
}
