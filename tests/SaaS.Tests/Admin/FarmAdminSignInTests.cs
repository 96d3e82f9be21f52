/*
 * Signs a farm administrator in to the tenant through the configuration service. It then checks
 * that the resulting session carries the farm-admin login and perks that the designer's rights
 * check asks for, and that the session can create an object and change a field's permissions. A
 * second test checks that a wrong password or an unknown email is refused, and that an address
 * naming no tenant is reported as tenant not found.
 */
using System;
using System.Collections.Generic;
using CentralConfig.Contract;
using CentralConfig.StandIn;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	// a farm administrator of App.config's StandIn.FarmAdmins signs in to the tenant (Session.asmx AuthenticateFRSAdmin) through the configuration stand-in
	public class FarmAdminSignInTests
	{
		private const string Email = "farm.admin@example.test";

		[Fact]
		public void FarmAdministratorsSessionPassesTheDesignersRightsAndChangesIndividualPermissions()
		{
			var auth = ConfigServiceStandIn.Instance.AuthenticateFRSAdmin(Email, "Farm#1234", AdminSession.TenantId, "0");

			Assert.Equal(AuthenticationStatus.Success, auth.AuthenticationStatus);
			// The session is rebuilt from the connection data in the authentication result, and
			// its hash must be valid for the session to be used.
			var info = SessionInfo.Get(auth.TenantId, auth.SessionId, new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId), false);
			Assert.True(info.IsHashValid());
			var session = new SaaS.WebUI.SessionContext(info);
			Assert.Equal(ODB.FrsAdminLogin, session.LoginID());
			// what Designer.asmx's FRSAdminRightsAssert asks of the session
			Assert.True(Authorization.CanRunAdminTool(session));
			// Masking with FrsAdmin tests that one flag among the session's perks.
			Assert.Equal(SessionPerks.FrsAdmin, session.SessionPerks() & SessionPerks.FrsAdmin);

			string name = "Farm" + Guid.NewGuid().ToString("N").Substring(0, 6);
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(name, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			// UpdateIndividualPermissions is static and non-public, so it is reached by
			// reflection. Its arguments are the table reference, the names of the parts to change,
			// the new permissions and the session.
			typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.Services.MetaDataPermissionsController")
				.GetMethod("UpdateIndividualPermissions", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
				.Invoke(null, new object[] { name + "#", new[] { "Fields" }, Permissions.Read | Permissions.View, session });

			// The field named when the object was created must now carry exactly Read and View.
			Assert.Equal(Permissions.Read | Permissions.View, Meta.Readonly.Get<ITableMetaData>(name + "#", session).Fields["Name"].Permissions);
		}

		[Fact]
		public void WrongPasswordOrEmailIsRefusedAndAnotherTenantIsNotFound()
		{
			Assert.Equal(AuthenticationStatus.AccessDenied, ConfigServiceStandIn.Instance.AuthenticateFRSAdmin(Email, "Farm#12345", AdminSession.TenantId, "0").AuthenticationStatus);
			Assert.Equal(AuthenticationStatus.AccessDenied, ConfigServiceStandIn.Instance.AuthenticateFRSAdmin("admin@example.test", "Farm#1234", AdminSession.TenantId, "0").AuthenticationStatus);
			// An address given as the tenant id matches no tenant, which yields TenantNotFound
			// rather than AccessDenied.
			Assert.Equal(AuthenticationStatus.TenantNotFound, ConfigServiceStandIn.Instance.AuthenticateFRSAdmin(Email, "Farm#1234", "127.0.0.1", "0").AuthenticationStatus);
		}
	}
}
