using System;
using System.Linq;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Licensing;
using Xunit;

namespace SaaS.Tests.Session
{
	// after sign-in a user's roles come from the tenant's role assignments; taking one of several goes to the licence,
	// which this installation never grants
	public class RoleSelectionTests
	{
		[Fact]
		public void AUserWithTwoRolesMustChooseAndTheLicenceRefusalIsTheProgramsMessage()
		{
			TenantData.AddUser("6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E", "RoleTestUser", "Roles#1234");
			TenantData.Replace("Frs_def_role_assignment", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E61", ("SourceID", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E"), ("TargetID", "D149B850534BFFD441FCD63F40BD66F5"));
			TenantData.Replace("Frs_def_role_assignment", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E62", ("SourceID", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E"), ("TargetID", "91474FACB4801736E027F22BFE98C48F"));
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("RoleTestUser", "Roles#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());

			var roles = Authorization.GetCurrentUserRolewithURL(context).Select(r => r.Name).OrderBy(n => n).ToArray();
			var refusal = Assert.Throws<Exception>(() => new LicenseServerController().VerifyAndTakeLicense("SelfService", context));

			Assert.Equal(new[] { "Admin", "SelfService" }, roles);
			Assert.Equal("You don't have License or License Server is not running.", refusal.Message);
		}
	}
}
