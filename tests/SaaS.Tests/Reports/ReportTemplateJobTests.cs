using System.Linq;
using DataLayer;
using SaaS.WebUI;
using SaaS.WebUI.Report;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>Report templates are for the Report Manager role: the seeded RptMgr (56-rptmgr.sql) has only that role.</summary>
	public class ReportTemplateJobTests
	{
		// the farm's sign-in, then what SessionController.InitializeAuthData does with a user's only role: it is applied at once
		private static SessionContext SignIn(string login, string password)
		{
			var auth = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion(login, password, "localhost", "0", null);
			var info = SessionInfo.Get(auth.TenantId, auth.SessionId, SaaS.Tests.Session.TenantData.Tenant(), false);
			var roles = global::DataLayer.Security.Authorization.GetCurrentUserRolewithURL(new SessionContext(info));
			info.ChangeRole(roles.Single().Name, roles.Single().SelfServiceRole);
			return new SessionContext(info);
		}

		[Fact]
		public void TheReportManagersSessionMayEditReportTemplatesAndAnAdminsMayNot()
		{
			var manager = SignIn("RptMgr", "User#1234");
			Assert.Equal("ReportManager", manager.CurrentRole());
			ReportHelper.ReportTemplateAdminAssert(manager);

			var denied = Assert.Throws<SaaSException>(() => ReportHelper.ReportTemplateAdminAssert(SignIn("Admin", "Admin#1234")));
			Assert.Equal("Access is denied.  You need to log in the Report Manager role to edit a Report Template", denied.Message);
		}
	}
}
