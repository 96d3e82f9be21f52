using CentralConfig.Contract;
using CentralConfig.StandIn;
using DataLayer;
using Microsoft.AspNetCore.Http;
using SaaS.Tests.Admin;
using SaaS.WebUI.Account;
using SaaS.WebUI.Management;
using ServiceManager.Service.Common;
using Xunit;

namespace SaaS.Tests.Session
{
	// after sign-in the tenant's administrators are shown the farm's active licence agreement until one accepts it for the tenant; other users are not asked
	public class EulaTests
	{
		[Fact]
		public void AnAdministratorIsAskedForTheActiveAgreementUntilItIsAcceptedForTheTenantAndASelfServiceUserIsNot()
		{
			ManagementInstance.SetImpl((IManagement)System.Activator.CreateInstance(typeof(ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var admin = AdminSession.Admin();
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("User1", "User#1234", "localhost", "0", null);
			var user1 = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());
			var config = ServiceFactory.GetService<IConfigServiceAPI>();

			Assert.Contains("end-user licence agreement of this installation", config.GetActiveEula("en-US"));
			Assert.True(AccountService.IsEulaAcceptanceRequired("localhost", admin));
			Assert.False(AccountService.IsEulaAcceptanceRequired("localhost", user1));

			// what AccountController.AcceptEula does once the administrator ticks "I accept the terms of use"
			config.AcceptEulaForTenant(ManagementInstance.GetApplicationConfigurationById("localhost").TenantRecordID, admin.LoginID());

			Assert.False(AccountService.IsEulaAcceptanceRequired("localhost", admin));
		}
	}
}
