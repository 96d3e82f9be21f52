using System.Collections.Generic;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	// the integration SOAP API (IPCMService.asmx): a signed-in caller takes a role and creates a record
	public class IpcmSoapApiTests
	{
		[Fact]
		public void ASignedInCallerWithARoleCreatesAnIncident()
		{
			// the start's farm management (Global.Application_Start)
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// The controller gets an admin session, but each operation is authorised through the
			// key passed to it.
			var controller = new IPCMServiceController(AdminSession.Admin());
			// the session key that AuthenticateUser answers (the farm's sign-in)
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			// The key that carries the Admin role replaces the sign-in key.
			key = controller.SetRoleForUserSession(key, "localhost", "Admin");

			// CreateObject answers the new record's RecId, which the query below uses to find the
			// row.
			string recId = controller.CreateObject(key, "localhost", new ObjectCommandData
			{
				ObjectType = "Incident#",
				Fields = new List<ObjectCommandDataFieldValue>
				{
					new ObjectCommandDataFieldValue { Name = "Subject", Value = "Projector in room 4 flickers" },
					new ObjectCommandDataFieldValue { Name = "Status", Value = "Logged" }
				}
			});

			using (var connection = new Connection(AdminSession.Admin()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Subject");
				query.AddWhere(r => r.tf["RecId"] == recId);
				// Exactly one Incident with that RecId must exist, and it must hold the submitted
				// subject.
				Assert.Equal(new[] { "Projector in room 4 flickers" }, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(query, r => r.tf["Subject"].GetString())));
			}
			// A Status value that does not exist makes CreateObject throw, so field values are
			// checked and not stored blindly.
			Assert.ThrowsAny<System.Exception>(() => controller.CreateObject(key, "localhost", new ObjectCommandData
			{
				ObjectType = "Incident#",
				Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Status", Value = "NoSuchStatus" } }
			}));
		}

		/// <summary>
		/// Joins role assignments to roles by TargetID and to profiles by SourceID, keeping the
		/// role IDs for one login. Sorting makes comparisons independent of row order: Admin plus
		/// SelfService always reads ["Admin", "SelfService"].
		/// </summary>
		private static List<string> RolesOf(string loginId)
		{
			using (var connection = new Connection(AdminSession.Admin()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_def_role_assignment");
				query.AddJoin("Frs_def_role_assignment", new QuerySyntax.Table("Frs_def_role", "r"), MetaDataDefinition.QueryJoinKind.InnerJoin, r => r.tf["r.RecId"] == r.tf["Frs_def_role_assignment.TargetID"]);
				query.AddJoin("Frs_def_role_assignment", new QuerySyntax.Table("Profile", "p"), MetaDataDefinition.QueryJoinKind.InnerJoin, r => r.tf["p.RecId"] == r.tf["Frs_def_role_assignment.SourceID"]);
				query.AddFields("r.RoleID");
				query.AddWhere(r => r.tf["p.LoginID"] == loginId);
				var roles = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(query, r => r.tf["r.RoleID"].GetString()));
				roles.Sort();
				return roles;
			}
		}

		/// <summary>
		/// Single throws unless exactly one row matches, so the looked-up value must be unique in
		/// its table.
		/// </summary>
		private static string RecIdOf(string table, string field, string value)
		{
			using (var connection = new Connection(AdminSession.Admin()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(table);
				query.AddFields("RecId");
				query.AddWhere(r => r.tf[field] == value);
				return System.Linq.Enumerable.Single(System.Linq.Enumerable.Select(query, r => r.tf["RecId"].GetString()));
			}
		}

		// the employee's relationship to roles under the role object's second name (Bradalin_def_role#): a role set alone
		// replaces the user's roles, more are added, and an object without that relationship is refused
		[Fact]
		public void RoleAssignmentsReplaceAndAddAUsersRoles()
		{
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var controller = new IPCMServiceController(AdminSession.Admin());
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			key = controller.SetRoleForUserSession(key, "localhost", "Admin");
			// Role and user record IDs are looked up once, because the assignment operations take
			// record IDs, not names.
			string user = RecIdOf("Profile", "LoginID", "User2"), admin = RecIdOf("Frs_def_role", "RoleID", "Admin"), self = RecIdOf("Frs_def_role", "RoleID", "SelfService");
			var before = RolesOf("User2");
			try
			{
				// A single assignment answers "1" and replaces all of User2's roles with Admin.
				Assert.Equal("1", controller.SetSingleRoleAssignment(key, "localhost", "Profile#Employee", user, admin));
				Assert.Equal(new List<string> { "Admin" }, RolesOf("User2"));
				// With false, SetRoleAssignments adds SelfService to the existing Admin role. The
				// list answers one count per role given.
				Assert.Equal(new List<int> { 1 }, controller.SetRoleAssignments(key, "localhost", "Profile#Employee", user, new List<string> { self }, false));
				Assert.Equal(new List<string> { "Admin", "SelfService" }, RolesOf("User2"));
				// Incident# has no relationship to roles, so the call throws with this message.
				Assert.Contains("Relation to roles was not found for object Incident#",
					Assert.ThrowsAny<System.Exception>(() => controller.SetRoleAssignments(key, "localhost", "Incident#", user, new List<string> { self }, false)).Message);
			}
			finally
			{
				// Maps the saved role names back to record IDs. With true, the call replaces
				// User2's roles with exactly those IDs.
				controller.SetRoleAssignments(key, "localhost", "Profile#Employee", user,
					System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(before, r => RecIdOf("Frs_def_role", "RoleID", r))), true);
			}
			// Checked after finally, so it verifies the restore itself.
			Assert.Equal(before, RolesOf("User2"));
		}

		// the Admin policy grants the Report Manager role (99x-grantroles.sql): the user then takes it; a self-service caller assigns no role
		[Fact]
		public void AnAdminAssignsTheReportManagerRoleWhichTheUserTakesAndASelfServiceCallerAssignsNone()
		{
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var controller = new IPCMServiceController(AdminSession.Admin());
			System.Func<string, string, string, string> signIn = (login, password, role) => controller.SetRoleForUserSession(
				CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion(login, password, "localhost", "0", null).SessionKey, "localhost", role);
			string user = RecIdOf("Profile", "LoginID", "User2"), manager = RecIdOf("Frs_def_role", "RoleID", "ReportManager");
			var before = RolesOf("User2");
			string key = signIn("Admin", "Admin#1234", "Admin");
			try
			{
				Assert.Equal("1", controller.SetSingleRoleAssignment(key, "localhost", "Profile#Employee", user, manager));
				Assert.Equal(new List<string> { "ReportManager" }, RolesOf("User2"));
				// After the assignment, User2 can take the Report Manager role at sign-in.
				Assert.NotEmpty(signIn("User2", "User#1234", "ReportManager"));
				string selfService = signIn("User1", "User#1234", "SelfService");
				// A self-service session cannot assign a role, and User1's roles stay as they
				// were.
				Assert.ThrowsAny<System.Exception>(() => controller.SetSingleRoleAssignment(selfService, "localhost", "Profile#Employee", RecIdOf("Profile", "LoginID", "User1"), manager));
				Assert.Equal(new List<string> { "SelfService" }, RolesOf("User1"));
			}
			finally
			{
				controller.SetRoleAssignments(key, "localhost", "Profile#Employee", user,
					System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(before, r => RecIdOf("Frs_def_role", "RoleID", r))), true);
				foreach (var sessionId in CentralConfig.StandIn.ConfigServiceStandIn.Instance.GetUserSessions("localhost", "User2"))
					CentralConfig.StandIn.ConfigServiceStandIn.Instance.RemoveSession("localhost", sessionId);
			}
			Assert.Equal(before, RolesOf("User2"));
		}
	}
}
