/*
 * Signs in users that are seeded only for these tests and checks two things about roles. The first
 * test gives one user two role assignments, reads the role names back through Authorization, and
 * asks LicenseServerController to take a SelfService licence, expecting its refusal message. The
 * second adds a role whose only grant comes through a parent role, gives it an empty policy, and
 * checks that CanRunAdminTool still answers true for its user.
 */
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
			// TenantData deletes by RecId before it inserts, so a rerun leaves one user and two
			// assignments rather than duplicates.
			TenantData.AddUser("6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E", "RoleTestUser", "Roles#1234");
			TenantData.Replace("Frs_def_role_assignment", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E61", ("SourceID", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E"), ("TargetID", "D149B850534BFFD441FCD63F40BD66F5"));
			TenantData.Replace("Frs_def_role_assignment", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E62", ("SourceID", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E"), ("TargetID", "91474FACB4801736E027F22BFE98C48F"));
			var auth = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("RoleTestUser", "Roles#1234", "localhost", "0", null);
			var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, TenantData.Tenant(), false), new DefaultHttpContext());

			// The names are sorted so the comparison does not depend on the order in which the
			// assignments are returned.
			var roles = Authorization.GetCurrentUserRolewithURL(context).Select(r => r.Name).OrderBy(n => n).ToArray();
			// Assert.Throws requires exactly Exception; a subclass thrown instead would fail the
			// test.
			var refusal = Assert.Throws<Exception>(() => new LicenseServerController().VerifyAndTakeLicense("SelfService", context));

			Assert.Equal(new[] { "Admin", "SelfService" }, roles);
			Assert.Equal("You don't have License or License Server is not running.", refusal.Message);
		}

		[Fact]
		public void AUserWhoseOnlyRoleHasAdminAsParentRoleMayRunTheAdminTool()
		{
			TenantData.AddUser("6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E70", "ChildRoleUser", "Roles#1234");
			TenantData.Replace("Frs_def_role", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E71", ("RoleID", "AdminChild"), ("DisplayName", "Admin Child"), ("DesktopName", "AdminChild"),
				("ParentRole_RecID", "D149B850534BFFD441FCD63F40BD66F5"));
			TenantData.Replace("Frs_def_role_assignment", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E72", ("SourceID", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E70"), ("TargetID", "6E6E6E6E6E6E6E6E6E6E6E6E6E6E6E71"));
			using (var connection = new Connection(TenantData.Tenant()))
			{
				// The policy row is matched by RoleID rather than RecId, so it is deleted and
				// inserted here by hand instead of through TenantData.Replace.
				using (var delete = new Delete("Frs_def_role_policy") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RoleID"] == "AdminChild");
					delete.Execute();
				}
				using (var insert = new Insert("Frs_def_role_policy") { Connection = connection })
				{
					insert.SetValue("RoleID", "AdminChild");
					insert.SetValue("Definition", "{\"Id\":\"AdminChild\",\"RoleID\":\"AdminChild\",\"Policy\":{\"ModuleRights\":{},\"BusinessObjectRights\":{},\"BusinessObjectRowConditions\":{},\"PublishRights\":{}}}");
					insert.Execute();
				}

				// the role grants nothing itself; RunAdmin comes from its parent role Admin
				Assert.True(Authorization.CanRunAdminTool("ChildRoleUser", connection));
			}
		}
	}
}
