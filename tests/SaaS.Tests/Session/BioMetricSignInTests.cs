/*
 * The first test adds a user and a device registration whose device id and token are both
 * encrypted through the configuration service, then signs in with the device id, the login and a
 * token: once the stored token and once a token with one extra character. The second test builds a
 * session for User2 in the SelfService role and checks which rights that role has on the mobile
 * device registration object.
 */
using System;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using Xunit;

namespace SaaS.Tests.Session
{
	// biometric sign-in of a registered mobile device (the registration as MobileDeviceController writes it: the device ID
	// and the token "guid$login$expiry ticks" kept encrypted)
	public class BioMetricSignInTests
	{
		[Fact]
		public void RegisteredDeviceWithItsTokenSignsItsUserInAndAnotherTokenIsRefused()
		{
			TenantData.AddUser("B10B10B10B10B10B10B10B10B10B10B1", "BioUser", "Bio#12345");
			// The token is encrypted from a new GUID, the login and an expiry thirty days ahead in
			// ticks, joined by $; the same encrypted string is stored and then presented.
			var token = ConfigServiceStandIn.Instance.Encrypt(Guid.NewGuid() + "$BioUser$" + DateTime.Now.AddDays(30).Ticks, "localhost");
			// The row keeps the device id encrypted, while the sign-in below passes it in plain
			// text.
			TenantData.Replace("dallelix_MobileDeviceRegistration", "B10DE71CEB10DE71CEB10DE71CEB10DE",
				("dallelix_DeviceId", ConfigServiceStandIn.Instance.Encrypt("bio-device-1", "localhost")), ("dallelix_BioMetricToken", token),
				("dallelix_EmpID", "BioUser"), ("dallelix_EmpLink", "B10B10B10B10B10B10B10B10B10B10B1"));

			var signedIn = ConfigServiceStandIn.Instance.AuthenticateBioMetricUserWithBuildVersion("bio-device-1", "BioUser", token, "localhost", null, null);
			// Appending x makes the token differ from the stored one, so this sign-in must be
			// denied.
			var refused = ConfigServiceStandIn.Instance.AuthenticateBioMetricUserWithBuildVersion("bio-device-1", "BioUser", token + "x", "localhost", null, null);

			Assert.Equal(AuthenticationStatus.Success, signedIn.AuthenticationStatus);
			Assert.Equal("BioUser", signedIn.LoginId);
			Assert.Equal(AuthenticationStatus.AccessDenied, refused.AuthenticationStatus);
		}

		[Fact]
		public void ASelfServiceUserMayRegisterAMobileDevice()
		{
			var admin = SaaS.Tests.Admin.AdminSession.Admin();
			// The session reuses the admin's session id but names User2 and the SelfService role,
			// so the rights are checked for that role.
			var selfService = new SaaS.WebUI.SessionContext(new SessionInfo("localhost", admin.SessionId(), "User2", new MetaDataDefinition.SecondaryKeyInfo { Role = "SelfService" }));

			// View, create and update requested together must all be granted; delete alone must
			// not be.
			Assert.True(Authorization.HasObjectRight(selfService, "ivnt_MobileDeviceRegistration#", SecurityRight.View | SecurityRight.Create | SecurityRight.Update));
			Assert.False(Authorization.HasObjectRight(selfService, "ivnt_MobileDeviceRegistration#", SecurityRight.Delete));
		}
	}
}
