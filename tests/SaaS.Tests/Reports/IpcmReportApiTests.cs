/*
 * Checks that AddReport refuses a session whose role is Admin, with a message that names Report
 * Manager. The test installs the FarmServer management implementation through reflection, signs in
 * to get a session key, switches that key's role to Admin, and then calls AddReport with a
 * one-byte report.
 */
using SaaS.Tests.Admin;
using SaaS.WebUI;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>AddReport of the integration SOAP API: publishing a report definition is for the Report Manager role.</summary>
	public class IpcmReportApiTests
	{
		[Fact]
		public void AnAdminSessionMayNotPublishAReport()
		{
			// FarmServer is created through Activator with true, which allows its non-public
			// constructor.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var controller = new IPCMServiceController(AdminSession.Admin());
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			key = controller.SetRoleForUserSession(key, "localhost", "Admin");

			var denied = Assert.Throws<SaaSException>(() => controller.AddReport(key, "localhost", "OpenIncidents", new byte[] { 1 }));
			Assert.Contains("Report Manager", denied.Message);
		}
	}
}
