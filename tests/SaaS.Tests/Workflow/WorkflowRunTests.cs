using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.Tests.DataLayer;
using WorkflowEngineStandIn;
using Xunit;
using BpeController = SaaS.WebUI.BPE.WorkflowController;

namespace SaaS.Tests.Workflow
{
	public class WorkflowRunTests
	{
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		/// <summary>
		/// The start block's only exit links to B2 and the stop block is B3, so middleBlock must be
		/// a block with id B2 that links to B3, as Block builds it.
		/// </summary>
		private static string Scenario(string middleBlock)
		{
			return "<?xml version='1.0' encoding='utf-16le' ?><scenario xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><id>S1</id><title>t</title>"
				+ "<context><category>businessObjectType</category><value>Incident#</value></context><blocks>"
				+ "<block><id>B1</id><type>start</type><title>Start</title><blockProperties/><exits><exit><title>ok</title><id>E1</id><links><link><blockId>B2</blockId><id>L1</id></link></links></exit></exits></block>"
				+ middleBlock
				+ "<block><id>B3</id><type>stop</type><title>Stop</title><blockProperties/><exits/></block></blocks></scenario>";
		}

		/// <summary>
		/// properties is raw XML placed inside blockProperties; the single exit links to the stop
		/// block B3.
		/// </summary>
		private static string Block(string type, string properties)
		{
			return "<block><id>B2</id><type>" + type + "</type><title>Step</title><blockProperties>" + properties + "</blockProperties>"
				+ "<exits><exit><title>ok</title><id>E2</id><links><link><blockId>B3</blockId><id>L2</id></link></links></exit></exits></block>";
		}

		// a published, active version of a new workflow type, and the event that Workflow.asmx ExecuteWorkflow writes for a record
		private string PublishAndQueue(string details, string recId, string trigger = null)
		{
			// New ids on every call keep each test's workflow type and definition apart from the
			// others'.
			var typeId = ODB.NewGuid();
			var definitionId = ODB.NewGuid();
			using (var conn = new Connection(_context))
			{
				var type = new Insert(BpeController.WorkflowTypeTable) { Connection = conn };
				type.SetValue("RecId", typeId);
				type.SetValue("Name", "Run test " + typeId);
				type.SetValue("ObjectType", "Incident");
				type.Execute();
				var definition = new Insert(BpeController.WorkflowDefinitionTable) { Connection = conn };
				definition.SetValue("RecId", definitionId);
				definition.SetValue("WorkflowTypeLink_RecID", typeId);
				definition.SetValue("DefVersion", 1);
				definition.SetValue("Details", details);
				definition.SetValue("TriggerDetails", trigger);
				definition.SetValue("IsActive", true);
				definition.SetValue("IsPublished", true);
				definition.SetValue("IsDeleted", false);
				definition.SetValue("LastModDateTime", DateTime.UtcNow);
				definition.Execute();
				// With no record only the type and definition are written, for trigger tests whose
				// events come from saved records.
				if (recId == null)
				{
					return definitionId;
				}
				var e = new Insert(WorkflowEngine.EventTable) { Connection = conn };
				// The event is tied to whatever active definition the controller reports for the
				// new type, not directly to definitionId.
				e.SetValue("subscription_id", BpeController.getActiveWorkflowDefinitionId(typeId, _context));
				e.SetValue("bo_type", "Incident");
				e.SetValue("bo_recid", recId);
				e.SetValue("bo_tenant_id", _context.ApplicationID());
				e.SetValue("event_type", 8192);
				e.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
				e.SetValue("esc_service_id", 2);
				e.Execute();
			}
			return definitionId;
		}

		[Fact]
		public void PublishedWorkflowRunsItsBlocksOnTheRecordOfItsEvent()
		{
			var recId = ODB.NewGuid();
			var definitionId = PublishAndQueue(Scenario(Block("wait", "")), recId);

			// ProcessEvents returns how many events it handled; at least one, since events of
			// other tests may be pending too.
			Assert.True(WorkflowEngine.ProcessEvents(_context) >= 1);

			var run = BpeController.GetDefInstances("Incident#", recId, null, _context).Single();
			Assert.Equal(definitionId, run.RecId);
			var instance = run.Instances.Single();
			Assert.Equal("Completed", instance.Status);
			// Blocks are listed in the order the instance visited them.
			Assert.Equal(new[] { "start", "wait", "stop" }, instance.blocks.Select(b => b.BlockName).ToArray());
			// A second pass finds nothing, so the event is not run twice.
			Assert.Equal(0, WorkflowEngine.ProcessEvents(_context));
		}

		[Fact]
		public void ATriggerOnCreationRunsOnANewRecordSavedWithTheFormsCreatedDateTimeAndATriggerOnUpdateOnItsUpdate()
		{
			var word = "NewOrChanged" + ODB.NewGuid().Substring(0, 8);
			// The trigger starts on a condition, with the created or updated box set to yes and
			// the condition Subject contains word; the word is unique so that no other test's
			// records match.
			Func<string, string> trigger = box => "<BPETrigger xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><blockProperties>"
				+ "<property><name>starttype_block</name><groups><group><param><value>Condition</value><name>starttype</name></param></group></groups></property>"
				+ "<property><name>contextblock</name><groups><group><param><value>yes</value><name>" + box + "</name></param></group></groups></property>"
				+ "<property><name>trigger</name><groups><group><param><value>Subject</value><name>field</name></param><param><value>Contains</value><name>operator</name></param>"
				+ "<param><value>" + word + "</value><name>value</name></param></group></groups></property></blockProperties></BPETrigger>";
			var onCreate = PublishAndQueue(Scenario(Block("wait", "")), null, trigger("created"));
			var onUpdate = PublishAndQueue(Scenario(Block("wait", "")), null, trigger("updated"));
			// the new-record form gives CreatedDateTime the time it was opened (FormService GetDefaultValues), before the engine's pass
			var opened = DateTime.UtcNow;
			// This pass runs before the save, so the record's CreatedDateTime, opened, is earlier
			// than the since of the pass after the save, and the creation trigger must still fire
			// for it.
			WorkflowEngine.RaiseTriggerEvents(_context, opened);
			// Saves one item, demands no errors, raises trigger events from just before the save
			// and processes them; an insert returns the new id mapped from (new1), an update its
			// own id.
			Func<SaveDataItem, string> saveAndPass = item =>
			{
				var since = DateTime.UtcNow;
				var response = SaveBatch.SaveDataExecuteAction(_context, true, new SerializableDictionary<string, SaveDataItem> { [item.objectId] = item }, null, new ExecuteAction(), null, new List<PromptData>());
				Assert.True(response.errors == null, response.errors?.GetMessageText());
				WorkflowEngine.RaiseTriggerEvents(_context, since);
				WorkflowEngine.ProcessEvents(_context);
				return response.newObjectIds?["(new1)"] ?? item.objectId;
			};
			// Lists the definition of each instance on the record; OrderBy puts false before true,
			// so onCreate comes before onUpdate and the comparison is stable.
			Func<string, string[]> runs = id => BpeController.GetDefInstances("Incident#", id, null, _context)
				.SelectMany(d => d.Instances.Select(i => d.RecId)).OrderBy(d => d == onUpdate).ToArray();

			var recId = saveAndPass(new SaveDataItem { op = "insert", objectId = "(new1)", objectType = "Incident#",
				values = new SerializableDictionary<string, object> { ["Subject"] = word, ["Status"] = "Logged", ["CreatedDateTime"] = opened } });
			// After the insert only the creation trigger has run.
			Assert.Equal(new[] { onCreate }, runs(recId));
			saveAndPass(new SaveDataItem { op = "update", objectId = recId, objectType = "Incident#",
				values = new SerializableDictionary<string, object> { ["Symptom"] = "changed" }, originalValues = new SerializableDictionary<string, object>() });
			// The update changes Symptom while Subject still contains the word, so the update
			// trigger adds one run and the creation trigger does not run again.
			Assert.Equal(new[] { onCreate, onUpdate }, runs(recId));
		}

		[Fact]
		public void StepWhoseQuickActionFailsStopsTheInstanceWithItsError()
		{
			var recId = ODB.NewGuid();
			// The QAID names no stored quick action.
			PublishAndQueue(Scenario(Block("quickaction",
				"<property><name>QuickAction</name><groups><group><param><value>NoSuchAction</value><name>QAID</name></param></group></groups></property>")), recId);

			WorkflowEngine.ProcessEvents(_context);

			var instance = BpeController.GetDefInstances("Incident#", recId, null, _context).Single().Instances.Single();
			// The instance fails on that step: its error names the missing id and the stop block
			// is never reached.
			Assert.Equal("Failed", instance.Status);
			Assert.Contains("NoSuchAction", instance.Exception);
			Assert.Equal(new[] { "start", "quickaction" }, instance.blocks.Select(b => b.BlockName).ToArray());
		}

		[Fact]
		public void TheDesignersScenarioIsValidatedInItsNamespace()
		{
			// Workflow.asmx ValidateScenario; a scenario without blocks is answered before the designer's block folder is read
			var empty = "<?xml version='1.0' encoding='utf-16le' ?><scenario xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><id>S1</id><title>t</title>"
				+ "<context><category>businessObjectType</category><value>Incident#</value></context><blocks/></scenario>";
			using (var conn = new Connection(_context))
			{
				// A scenario without blocks gives exactly one message.
				Assert.Equal("Scenario is empty", Assert.Single(SaaS.WebUI.BPE.WorkflowValidation.ValidateScenario(empty, conn)).Message);
			}
		}

		[Fact]
		public void AScenarioMadeWithoutAWorkflowTypeIsDeletedWithTheLastModifiedItIsReadWith()
		{
			// Workflow.asmx NewScenario, GetScenarioById, DeleteWorkflowDefinition with no workflow type
			var id = "DelScenario" + ODB.NewGuid().Substring(0, 8);
			using (var conn = new Connection(_context))
			{
				// The scenario is created with no workflow type, so the delete gets an empty type
				// id and the lastModified that was just read back.
				BpeController.NewScenario(id, "scenario", "<Workflow/>", _context, conn);
			}
			Assert.True(BpeController.deleteWorkFlowVersion(id, "", BpeController.GetScenarioById(id, _context).lastModified, _context).ok);
			// After the delete, the scenario can no longer be read.
			Assert.Null(BpeController.GetScenarioById(id, _context));
		}

		[Fact]
		public void TheDesignersBlocksAreValidatedAgainstTheBlockLibraryOfTheWebRoot()
		{
			// Workflow.asmx ValidateScenario reads each block's configuration from ~/BPE/blocks/<type>/<version>/<type>.xml
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			// Called for its effect only: it reads configuration classes first, then builds an
			// HttpContext, which installs the web configuration system; the context it returns is
			// dropped.
			SystemWebContext.Create("http://localhost/", "", new System.IO.StringWriter());
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			// A worker request for BPE/Workflow.asmx lets paths under ~/BPE/blocks resolve against
			// the web root set just above.
			System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("BPE/Workflow.asmx", "", new System.IO.StringWriter()));
			try
			{
				using (var conn = new Connection(_context))
				{
					// the seeded quick action 'Escalate incident'
					Assert.Empty(SaaS.WebUI.BPE.WorkflowValidation.ValidateScenario(Scenario(Block("quickaction",
						"<property><name>QuickAction</name><groups><group><param><value>3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f</value><name>QAID</name></param></group></groups></property>")), conn));
					// An invokeworkflow block whose workflow_prop has only waitforcompletion lacks
					// its workflow parameter, giving one message.
					var missing = SaaS.WebUI.BPE.WorkflowValidation.ValidateScenario(Scenario(Block("invokeworkflow",
						"<property><name>workflow_prop</name><groups><group><param><value>no</value><name>waitforcompletion</name></param></group></groups></property>")), conn);
					Assert.Equal("Block property 'workflow_prop' does not contain parameter 'workflow'", Assert.Single(missing).Message);
					// the seeded quick action 'Welcome guest' is of Profile#Employee, not of the scenario's Incident#
					var other = SaaS.WebUI.BPE.WorkflowValidation.ValidateScenario(Scenario(Block("notification",
						"<property><name>QuickAction</name><groups><group><param><value>5b8e2d4c-1a7f-4c3e-9b6d-2e4f6a8c0d1e</value><name>QAID</name></param></group></groups></property>")), conn);
					// A quick action of another object type than the scenario's Incident# gives
					// one message naming that type.
					Assert.Equal("Invalid Object Type in QuickAction - [Profile.Employee]", Assert.Single(other).Message);
				}
			}
			finally
			{
				// The worker request and web root are cleared so that later tests start without
				// them.
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		[Fact]
		public void AWorkflowWithAQuickActionAndNoExceptionHandlingIsImported()
		{
			// Workflow.asmx ImportWorkflow: the file's quick action is stored anew and the definition names it by its new id
			// on an object of its own, whose cached definition no other test changes
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			string objectName = "Imported" + ODB.NewGuid().Substring(0, 6);
			// The business object must be created before the workflow type can name it.
			Assert.True(SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.CreateBusinessObject(session, SaaS.Tests.Admin.AdminJobTests.NewObjectDefinition(objectName, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			var typeId = BpeController.createWorkflowType("Import test " + ODB.NewGuid(), "Import test", "", objectName, false, _context).strTypeRecId;
			// The scenario is XML-escaped because Details carries it as text; QA-IN-FILE ties the
			// block to the file's QuickAction entry.
			var xml = "<WorkflowVersionInformation><WorkflowDefinition><Name>Imported</Name><Details>" + System.Security.SecurityElement.Escape(Scenario(Block("quickaction",
					"<property><name>QuickAction</name><groups><group><param><value>QA-IN-FILE</value><name>QAID</name></param></group></groups></property>")))
				+ "</Details></WorkflowDefinition><WorkflowType><Name>Imported</Name><ObjectType>" + objectName + "</ObjectType></WorkflowType><QuickActions><QuickAction><Id>QA-IN-FILE</Id>"
				+ "<ObjectId>" + objectName + "#</ObjectId><Name>Imported action</Name><Definition>{}</Definition><ActionType></ActionType><GroupName>Imported</GroupName></QuickAction></QuickActions></WorkflowVersionInformation>";
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", new System.IO.StringWriter());
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("BPE/Workflow.asmx", "", new System.IO.StringWriter()));
			try
			{
				// Import stores the file's quick action anew, so the details must lose QA-IN-FILE
				// while keeping the quickaction block.
				var id = BpeController.importWorkflowXML(xml, typeId, _context);
				var details = BpeController.getWorkflowDefinition(id, typeId, _context).strDetails;
				Assert.DoesNotContain("QA-IN-FILE", details);
				Assert.Contains("<type>quickaction</type>", details);
			}
			finally
			{
				// The worker request and web root are cleared so that later tests start without
				// them.
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}
	}
}
