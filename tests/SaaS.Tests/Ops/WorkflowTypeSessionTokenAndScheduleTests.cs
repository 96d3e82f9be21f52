using System;
using System.IO;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.Tests.DataLayer;
using Xunit;
using ServicesWorkflow = SaaS.WebUI.Services.WorkflowController;

namespace SaaS.Tests.Ops
{
	// BPE/Workflow.asmx CreateWorkflowType takes the designer's table ref ("Incident#", here Manufacturer#); CreateWorkflowDefinition then finds that object and touches its definition. Other tests change that definition
	// too (MetadataFixTests corrects its index) as tenant "localhost": the test is that tenant, whose cache those updates clear.
	// the implicit-logout timer (Global.WriteImplicitLogoutInfo) finds the session of a request by the request's session token.
	// AppSetup/Services/SchedulingService.asmx Save writes a schedule entry (90-workflowops.sql) and updates it by its RecId.
	public class WorkflowTypeSessionTokenAndScheduleTests
	{
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		// a session of the seeded Admin as the farm's start (Global.Application_Start) validates it
		private static SaaS.WebUI.SessionContext SignedIn()
		{
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			return new SaaS.WebUI.SessionContext(SaaS.WebUI.Management.ManagementInstance.ValidateSession(key, true, null));
		}

		// a request of the session, as SecurityController sets its items
		private static HttpContext Request(SaaS.WebUI.SessionContext session, string url)
		{
			Command.SetThreadLevelCommandTimeout(60);
			var context = SystemWebContext.Create(url, "", new StringWriter());
			SaaS.WebUI.SessionContext.CopyToDictionary(session, context.Items);
			return context;
		}

		[Theory]
		[InlineData("Manufacturer#")]
		[InlineData("Manufacturer")]
		public void AWorkflowTypeOfATableRefGetsItsFirstVersion(string boType)
		{
			var session = SaaS.Tests.Records.RecordSession.Admin();
			var type = ServicesWorkflow.createWorkflowType("V21 " + Guid.NewGuid().ToString("N").Substring(0, 8), "V21", "verify21", boType, false, session);
			Assert.True(type.ok);

			var definition = ServicesWorkflow.createWorkflowDefinition(null, type.strTypeRecId, new DateTime(), session);

			Assert.True(definition.ok, definition.message);
			Assert.Equal(1, definition.data.Single().version);
			using (var connection = new Connection(session))
			{
				Assert.Equal("Manufacturer#", ServicesWorkflow.GetWorkflowObjectType(type.strTypeRecId, connection));
			}
		}

		[Fact]
		public void AVersionOfAnUnknownWorkflowTypeIsRefused()
		{
			var definition = ServicesWorkflow.createWorkflowDefinition(null, ODB.NewGuid(), new DateTime(), _context);

			Assert.False(definition.ok);
			Assert.Equal("Workflow object type missing", definition.message);
		}

		[Fact]
		public void ARequestsSessionTokenIsTheSessionThatTheImplicitLogoutTimerLooksUp()
		{
			var session = SignedIn();
			var items = Request(session, "http://localhost/services/Search.asmx/GetSavedSearchesList").Items;

			// RequestLoggingModule.LogRequest keeps this token; WriteImplicitLogoutCacheEntries reads the session back by it
			var token = (string)items[SaaS.WebUI.ContextConst.SessionToken];
			var found = SessionInfo.Get("localhost", token, ODB.GetConnectionParams("localhost"), true);

			Assert.Equal(session.SessionId(), token);
			Assert.Equal("Admin", found.LoginId);
		}

		[Fact]
		public void AScheduleEntryIsSavedThenUpdatedByItsRecId()
		{
			var session = SignedIn();
			var name = "V21 schedule " + Guid.NewGuid().ToString("N").Substring(0, 8);
			var service = new SaaS.WebUI.AppSetup.SchedulingServiceImpl();
			HttpContext.Current = Request(session, "http://localhost/AppSetup/Services/SchedulingService.asmx/Save");
			try
			{
				Assert.Equal("No schedule entry to save.", service.Save(null).ErrorMessage);
				var saved = service.Save(new SaaS.WebUI.AppSetup.ScheduleEntry { ScheduleEntryType = "WeeklySchedule", Name = name, StartTime = "2026-12-21 02:00", StartDate = "2026-12-21", NoEndDate = true, RecurEvery = 1, Monday = true, UseMethod1 = true });
				Assert.False(saved.HasError, saved.ErrorMessage);
				var updated = service.Save(new SaaS.WebUI.AppSetup.ScheduleEntry { RecId = saved.RecId, ScheduleEntryType = "WeeklySchedule", Name = name, StartTime = "2026-12-21 02:30", StartDate = "2026-12-21", NoEndDate = true, RecurEvery = 1, Friday = true, UseMethod1 = true });
				Assert.Equal(saved.RecId, updated.RecId);
			}
			finally
			{
				HttpContext.Current = null;
			}

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("ScheduleEntry");
				query.AddFields("Monday", "Friday", "StartTime");
				query.AddWhere(r => r.tf["Name"] == (DataValue)name);
				Assert.Equal("False True 02:30", query.Select(r => r.tf["Monday"].FetchBool() + " " + r.tf["Friday"].FetchBool() + " " + r.tf["StartTime"].FetchDateTime().Value.ToString("HH:mm")).Single());
			}
		}
	}
}
