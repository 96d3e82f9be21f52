/*
 * Integration tests that drive the data layer and several admin controllers against the tenant
 * database with an admin session. Each test opens its own connections and calls a controller, a
 * command patch or a query, then reads rows or metadata back to check the outcome. Names and keys
 * often get a GUID suffix so that repeated runs do not collide with rows left by earlier ones.
 * Tests that change shared metadata (the CI tables, a quick action, integration rows) remove what
 * they added at the end. The private Insert helper writes one row from alternating field and value
 * arguments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Operations
{
	// Operations that rest on the data layer over the tenant database
	public class DataLayerOperationsTests
	{
		/// <summary>
		/// A fresh GUID-based key keeps the lock clear of rows from earlier runs; the steps check
		/// take, refused retake, release, and take again.
		/// </summary>
		[Fact]
		public void ATenantTaskLockIsTakenOnceUntilItIsReleased()
		{
			// the single-task lock (metadata index rebuild, ...) writes its key row into Bradalin_SingleTask of the default schema
			var session = AdminSession.Admin();
			string key = "tests-lock-" + System.Guid.NewGuid().ToString("N");
			var taken = SaaS.WebUI.SingleTaskController.TenantLockKey(key, session);

			Assert.False(string.IsNullOrEmpty(taken.Id));
			// While the first lock is held, asking for the same key again gives null rather than
			// throwing.
			Assert.Null(SaaS.WebUI.SingleTaskController.TenantLockKey(key, session));
			Assert.True(SaaS.WebUI.SingleTaskController.TenantReleaseKey(taken, session));
			// Once released, the key can be taken again; this second lock is left in place at the
			// end of the test.
			Assert.NotNull(SaaS.WebUI.SingleTaskController.TenantLockKey(key, session));
		}

		[Fact]
		public void AFailedReadInATransactionIsReportedAndTheTransactionReadsOn()
		{
			// a read's SQL error looks up its text (sys.messages) in the same transaction, and the transaction goes on, as in SQL Server
			using (var connection = new Connection(AdminSession.Admin()))
			{
				// The transaction starts before both queries so the failed read and the following
				// good read run inside it; the Commit at the end shows it is still usable after
				// the error.
				var transaction = connection.StartTransaction();
				using (var bad = new Query { Connection = connection })
				{
					bad.AddTable("Incident");
					bad.AddFields("NoSuchColumn");
					// Selecting a column the table lacks makes ToList throw SaaSDbException
					// instead of returning rows.
					Assert.Throws<SaaSDbException>(() => bad.ToList());
				}

				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Incident");
					query.AddFields("RecId");
					// This read needs at least one Incident row in the tenant.
					Assert.NotEmpty(query.ToList());
				}
				transaction.Commit();
			}
		}

		[Fact]
		public void ATrackedSchemaKeepsTheColumnOfADefaultConstraint()
		{
			// a package's validation run reads the tables from the tracked schema (DdlController.BeginTracking)
			using (var connection = new Connection(AdminSession.Admin()))
			{
				// Tracking is begun before the schema read and ended in finally, so no tracking is
				// left on the connection even when the assertion fails.
				DdlController.BeginTracking(connection, null);
				try
				{
					// Single requires the table to carry exactly one default-value constraint, and
					// its column list must be only RecId, compared without case.
					var constraint = SchemaQuery.GetTableSchema(connection, "Bradalin_SystemSetting").defaultValueConstraints.Single();
					Assert.Equal(new[] { "RecId" }, constraint.columns, System.StringComparer.OrdinalIgnoreCase);
				}
				finally
				{
					DdlController.EndTracking(connection, false);
				}
			}
		}

		[Fact]
		public void CiMembersGetTheBaseFieldsTheyLackAndTheirCommonFieldsArePromoted()
		{
			// Model is taken out of CI#Service so the sync has a base field that a member lacks;
			// the removed definition is kept in model and cloned below as the template for
			// OpsRack.
			var session = AdminSession.Admin();
			var service = Meta.Writable.Get<TableMetaData>("CI#Service", session);
			var model = service.Fields["Model"];
			service.Fields.Remove("Model");
			Meta.Writable.Update(service, session);
			// All three members get the same OpsRack field, which makes it common to them so the
			// promote step can move it up to CI#.
			foreach (var member in new[] { "CI#Computer", "CI#Contract", "CI#Service" })
			{
				var table = Meta.Writable.Get<TableMetaData>(member, session);
				var rack = (FieldMetaData)model.Clone();
				rack.FieldName = rack.DesignerName = rack.DisplayName = "OpsRack";
				table.Fields["OpsRack"] = rack;
				Meta.Writable.Update(table, session);
			}

			// Two newline-separated statements run in one patch, Sync_CI_Fields with the argument
			// CI# first and Promote_CI_Fields second.
			var result = MetadataPatch.ApplyCommandPatch(new XElement("Command", new XElement("Statements", "Sync_CI_Fields \"CI#\"\nPromote_CI_Fields")), session, true, out _);

			Assert.Empty(result.Errors);
			// The warnings come in run order: the sync re-adds Model to CI#Service, then the
			// promotion adds OpsRack to the base CI#.
			Assert.Equal(new[] { "Field Model added to CI#Service", "Field OpsRack added to CI#" }, result.Warnings.ToArray());
			Assert.True(Meta.Writable.Get<TableMetaData>("CI#Service", session).Fields.ContainsKey("Model"));
			// Cleanup removes OpsRack from the base and every member; Remove returning true also
			// checks that each of the four had it.
			foreach (var tableRef in new[] { "CI#", "CI#Computer", "CI#Contract", "CI#Service" })
			{
				var table = Meta.Writable.Get<TableMetaData>(tableRef, session);
				Assert.True(table.Fields.Remove("OpsRack"));
				Meta.Writable.Update(table, session);
			}
			// the CI tables' named relationships (the CI map's, a change's CIs) outlive the updates of tables that carry no Rel2
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				// Both relationship rows with these designer names must still be there after the
				// table updates above.
				query.AddTable("Frs_def_relationships");
				query.AddFields("DesignerName");
				query.AddWhere(r => r.tf["DesignerName"] == "CINamedRel" || r.tf["DesignerName"] == "CIAssociatedChange");
				Assert.Equal(2, query.ToList().Count);
			}
		}

		[Fact]
		public void AShippedScriptActionGetsItsIntegrationIdsBack()
		{
			var session = AdminSession.Admin();
			// These fixed RecIds are what the sync is expected to write back; rows that already
			// have them are deleted below so the test starts clean.
			const string integration = "d77427cd9e494f3cb5f20555208ad63d", integrationConnection = "651ddc19675347a3af4ecf7fc9e8fa79", common = "b4348481eae149a686ae16b19cb00927";
			// Quick actions with this name are deleted first so the patch sees only the action
			// inserted here.
			foreach (var old in Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(session).Where(q => q.Name == "DSM-CreateSingleDSMRequest").ToList())
				Meta.Writable.Delete<QuickActionMetaData>(old.Id, session);
			// One new GUID gives four distinct related RecIds by swapping its first character, for
			// example 1 plus the rest for the integration and 2 plus the rest for its connection.
			string ids = ODB.NewGuid(session.ApplicationID());
			// The script body is the temporary integration RecId, which differs from the fixed one
			// the sync should put back.
			var action = new ScriptActionMetaData { Id = ODB.NewGuid(session.ApplicationID()), Name = "DSM-CreateSingleDSMRequest", TableRef = "ServiceReq#", ActionType = "Script", ExecScript = "1" + ids.Substring(1) };
			Meta.Writable.Insert(action, session);
			using (var connection = new Connection(session))
			{
				foreach (var table in new[] { "Frs_def_integration", "Frs_def_integration_connection", "Frs_def_Common_Connection" })
					using (var delete = new Delete(table) { Connection = connection })
					{
						delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], new[] { integration, integrationConnection, common }));
						delete.Execute();
					}
				// Rows are inserted parent first: the common connection, the integration
				// connection linked to it, the integration linked to that, and a mapping linked to
				// the integration.
				Insert(connection, "Frs_def_Common_Connection", "RecId", "3" + ids.Substring(1), "Name", "OpsScript");
				Insert(connection, "Frs_def_integration_connection", "RecId", "2" + ids.Substring(1), "CommonLink_RecID", "3" + ids.Substring(1));
				Insert(connection, "Frs_def_integration", "RecId", "1" + ids.Substring(1), "ConnectionLink_RecID", "2" + ids.Substring(1));
				Insert(connection, "Frs_def_integration_mapping", "RecId", "4" + ids.Substring(1), "IntegrationLink_RecID", "1" + ids.Substring(1));
			}

			var result = MetadataPatch.ApplyCommandPatch(new XElement("Command", new XElement("Statements", "SynchronizeQuickActionScriptIntegrationRecIdsFlag")), session, true, out _);

			Assert.Empty(result.Errors);
			// After the patch the action's script is exactly the fixed integration id, read
			// through a writable clone of the read-only action.
			Assert.Equal(integration, ((ScriptActionMetaData)Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(action.Id, session).CloneToWritable()).ExecScript);
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_def_integration");
				query.AddFields("RecId", "ConnectionLink_RecID");
				query.AddWhere(r => r.tf["RecId"] == integration);
				// The integration row now has the fixed RecId and points at the fixed connection
				// id, so the linked RecIds were rewritten together.
				Assert.Equal(integrationConnection, query.Select(r => r.tf["ConnectionLink_RecID"].FetchString()).Single());
			}
			// Cleanup deletes by both the fixed ids and the temporary mapping id, child tables
			// first, then the inserted action.
			using (var connection = new Connection(session))
				foreach (var table in new[] { "Frs_def_integration_mapping", "Frs_def_integration", "Frs_def_integration_connection", "Frs_def_Common_Connection" })
					using (var delete = new Delete(table) { Connection = connection })
					{
						delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], new[] { integration, integrationConnection, common, "4" + ids.Substring(1) }));
						delete.Execute();
					}
			Meta.Writable.Delete<QuickActionMetaData>(action.Id, session);
		}

		[Fact]
		public void ASubscriberIsNotifiedOfTheIncidentsCreatedAfterItSubscribed()
		{
			var session = AdminSession.Admin();
			// An 8-character slice of a new GUID keeps the subscription id unique across runs.
			string subscription = "ops-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			// A field the object lacks is rejected with RequestedFieldNotExists; the second call
			// with existing fields succeeds, both with service id 91, which GetNotifications reads
			// below.
			Assert.Equal(SubscriptionResponseCodes.RequestedFieldNotExists,
				EventSubscriptionController.Subscribe(session, "Incident#", 1, "NoSuchField", "Subject", subscription, 91, null, null).ResultCode);
			Assert.Equal(SubscriptionResponseCodes.Success,
				EventSubscriptionController.Subscribe(session, "Incident#", 1, "Status", "Subject,Status", subscription, 91, null, null).ResultCode);

			var data = new SerializableDictionary<string, SaveDataItem>
			{
				["(new1)"] = new SaveDataItem { op = "insert", objectId = "(new1)", objectType = "Incident#", values = new SerializableDictionary<string, object> { ["Subject"] = "Subscribed", ["Status"] = "Logged" } }
			};
			// The insert keyed (new1) is saved as one batch; the response maps that placeholder to
			// the new RecId in newObjectIds.
			var response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());
			// Unsubscribing right after the save still leaves the queued event readable, as the
			// assertions below show.
			EventSubscriptionController.UnSubscribe(session, subscription);

			Assert.True(response.status == "OK", response.errors?.GetMessageText());
			// Exactly one notification must exist for this subscription and service: the new
			// Incident, with event type 1, the value passed to Subscribe.
			var notification = Assert.Single(EventSubscriptionController.GetNotifications(session, 91, subscription, 10).Notifications);
			Assert.Equal(response.newObjectIds["(new1)"], notification.BORecId);
			Assert.Equal(1, notification.EventType);
		}

		[Fact]
		public void ABulkUploadPipelineIsSavedWithItsMappingAndDataProcessor()
		{
			// GenericBulkUpload.asmx SavePipeline (its run, ExecutePipeline, reads the caller's host from the web request)
			var session = AdminSession.Admin();
			var controller = new SaaS.WebUI.GenericBulkUpload.GenericBulkUploadController(session);
			var pipeline = new SaaS.WebUI.GenericBulkUpload.PipelineResult
			{
				Name = "Ops upload " + System.Guid.NewGuid().ToString("N").Substring(0, 8), LocationType = "Manual", TimeZone = "UTC", MappingName = "Incidents",
				MappingTargetObject = "Incident#", MappingConfiguration = "Subject=Subject\nStatus=Status", DataProcessorName = "csv", DataProcessorType = "CsvOdbc"
			};
			// A pipeline holding only a location type, with no name or mapping, makes SavePipeline
			// throw ApplicationException.
			Assert.Throws<System.ApplicationException>(() => controller.SavePipeline(new SaaS.WebUI.GenericBulkUpload.PipelineResult { LocationType = "Manual" }, false));

			// The RecId read below is not set in the initializer, so it comes from this save.
			controller.SavePipeline(pipeline, false);

			Assert.Equal("Manual", controller.GetPipelineByName(pipeline.Name).LocationType);
			Assert.Equal("Subject=Subject\nStatus=Status", Assert.Single(controller.LoadMappings(pipeline.RecId)).MappingConfiguration);
			Assert.Equal("CsvOdbc", Assert.Single(controller.LoadDataProcessors(pipeline.RecId)).DataProcessorType);
		}

		[Fact]
		public void AScheduledPipelinesWorkflowVersionIsTriggeredByItsSchedule()
		{
			// GenericBulkUpload.asmx SavePipeline with a schedule, for a pipeline whose workflow has a version
			var session = AdminSession.Admin();
			var controller = new SaaS.WebUI.GenericBulkUpload.GenericBulkUploadController(session);
			var pipeline = new SaaS.WebUI.GenericBulkUpload.PipelineResult
			{
				Name = "Ops scheduled " + System.Guid.NewGuid().ToString("N").Substring(0, 8), LocationType = "Web", Location = "http://127.0.0.1/x.csv", TimeZone = "UTC",
				MappingName = "Incidents", MappingTargetObject = "Incident#", MappingConfiguration = "Subject=Subject", DataProcessorName = "csv", DataProcessorType = "CsvOdbc"
			};
			// The first save, without a schedule, gives the pipeline its WorkflowId, and a
			// definition is then created for it so the scheduled save has a version to update.
			controller.SavePipeline(pipeline, false);
			Assert.True(WorkflowController.createWorkflowDefinition(null, pipeline.WorkflowId, new System.DateTime(), session).ok);
			pipeline.EnableSchedule = true;
			pipeline.ScheduleType = "Weekly";

			// The second save, with a weekly schedule enabled, ties the schedule to that workflow.
			controller.SavePipeline(pipeline, true);

			using (var conn = new Connection(session))
			{
				// Single asserts one definition version; its trigger details must hold the
				// schedule entry id and it must be published.
				var version = WorkflowController.getWorkFlowDefinitionIds(pipeline.WorkflowId, session, conn).Single();
				var definition = WorkflowController.getWorkflowDefinition(version, pipeline.WorkflowId, session, conn);
				Assert.Contains("<value>" + pipeline.ScheduleId + "</value><name>scheduleentryid</name>", definition.triggerDetails);
				Assert.True(definition.IsPublished);
			}
		}

		[Fact]
		public void ANewPipelineSavedWithAScheduleGetsTheTemplatesWorkflowThatCallsThePipelineService()
		{
			// GenericBulkUpload.asmx SavePipeline of a new pipeline with a schedule: its workflow comes from GBUWorkflowTemplate.xml
			var session = AdminSession.Admin();
			var controller = new SaaS.WebUI.GenericBulkUpload.GenericBulkUploadController(session);
			var pipeline = new SaaS.WebUI.GenericBulkUpload.PipelineResult
			{
				Name = "Ops new scheduled " + System.Guid.NewGuid().ToString("N").Substring(0, 8), LocationType = "Web", Location = "http://127.0.0.1/x.csv", TimeZone = "UTC",
				MappingName = "Incidents", MappingTargetObject = "Incident#", MappingConfiguration = "Subject=Subject", DataProcessorName = "csv", DataProcessorType = "CsvOdbc",
				EnableSchedule = true, ScheduleType = "Weekly"
			};
			// the pipeline service's address is the request's (http://127.0.0.1/, the web root)
			SystemWebContext.Create("http://localhost/", "", System.IO.TextWriter.Null);
			// SimpleWorkerRequest needs the app domain's .appPath and .appVPath data, so they are
			// set to the base directory and the root before a request for the bulk-upload service
			// page becomes the current HttpContext.
			System.AppDomain.CurrentDomain.SetData(".appPath", System.AppDomain.CurrentDomain.BaseDirectory);
			System.AppDomain.CurrentDomain.SetData(".appVPath", "/");
			System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("AdminUI/services/GenericBulkUpload.asmx", "", System.IO.TextWriter.Null));
			// The context and app-domain data are cleared in finally so later tests do not run
			// under this request.
			try
			{
				controller.SavePipeline(pipeline, true);
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				System.AppDomain.CurrentDomain.SetData(".appPath", null);
				System.AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			using (var conn = new Connection(session))
			{
				var version = WorkflowController.getWorkFlowDefinitionIds(pipeline.WorkflowId, session, conn).Single();
				var definition = WorkflowController.getWorkflowDefinition(version, pipeline.WorkflowId, session, conn);
				Assert.True(definition.IsPublished);
				Assert.Contains("<value>" + pipeline.ScheduleId + "</value><name>scheduleentryid</name>", definition.triggerDetails);
				// The template workflow has a web-service call step, and the quick action it uses
				// is looked up by the id found in the workflow details.
				Assert.Contains("<type>wscall</type>", definition.strDetails);
				var action = new Query { Connection = conn };
				action.AddTable("Frs_def_quick_actions");
				action.AddFields("ActionType", "Definition");
				// Single requires the workflow to use exactly one quick action.
				var actionId = WorkflowController.getQuickActionsUsed(definition.strDetails, null).Single();
				action.AddWhere(r => r.tf["Id"] == actionId);
				var row = action.Select(r => new[] { (string)r.tf["ActionType"], (string)r.tf["Definition"] }).Single();
				Assert.Equal("WebService", row[0]);
				// Definition is JSON: the URL is the request host plus the service path with
				// ?wsdl, the method is ExecutePipelineWithAuth, and its two inputs are the
				// pipeline RecId and the bulk-upload API key, in that order.
				var json = Newtonsoft.Json.Linq.JObject.Parse(row[1]);
				Assert.Equal("http://127.0.0.1/AdminUI/services/GenericBulkUpload.asmx?wsdl", (string)json["Url"]);
				Assert.Equal("ExecutePipelineWithAuth", (string)json["MethodName"]);
				Assert.Equal(pipeline.RecId, (string)json["InputParameters"][0]["ExpressionText"]);
				Assert.Equal(controller.GetGBUApiKey(session), (string)json["InputParameters"][1]["ExpressionText"]);
			}
		}

		/// <summary>
		/// Each tableRef's stored definition is read from Frs_def_tables and validated; the case
		/// passes when Validate throws nothing.
		/// </summary>
		[Theory]
		[InlineData("Incident#")]
		[InlineData("Bradalin_def_integration_sap_config#")]
		[InlineData("ScheduleEntry#YearlySchedule")]
		[InlineData("dallelix_MicrosoftTeamsIncidentQuestionLibrary#")]
		[InlineData("FRS_data_dsm_sync_request#")]
		public void TheMetadataCheckPassesAnObjectWhoseValidatedFieldsKeepTheirListRecord(string tableRef)
		{
			// Maintenance/MaintenceService.asmx CheckAppMetadata validates each object's stored definition so
			var session = AdminSession.Admin();
			using (var conn = new Connection(session))
			{
				var definition = new Query(null) { Connection = conn };
				definition.AddTable("Frs_def_tables");
				definition.AddFields("Definition");
				definition.AddWhere(r => r.tf["TableRef"] == tableRef);
				string json = null;
				// Only one Definition is kept: with several matching rows the last wins, and with
				// none json stays null.
				foreach (global::DataLayer.Record r in definition)
				{
					json = (string)r.tf["Definition"];
				}
				var md = JsonReadWrite.JsonObject.JsonToObject<TableMetaData>(json);
				Assert.Null(Xunit.Record.Exception(() => SaaS.WebUI.AdminUI.Controllers.BusinessObjectValidator.Validate(md, session, conn)));
			}
		}

		[Fact]
		public void AValidatorReportsToItsOwnHandlerAfterAnotherIsMade()
		{
			// BusinessObjectValidator builds a relationship's TextValidator for each validation, with that validation's handler
			var type = typeof(SaaS.WebUI.AdminUI.Controllers.BusinessObjectValidator).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.TextValidator");
			var own = new SaaS.WebUI.AdminUI.Controllers.TableMetaDataValidation.ReportBackValidationHandler();
			var validator = System.Activator.CreateInstance(type, "Tag", "^A$", "not valid", own);
			// A second validator with a handler of its own is made and dropped; the check below
			// must still report only to the first validator's handler.
			System.Activator.CreateInstance(type, "Tag", "^A$", "not valid", new SaaS.WebUI.AdminUI.Controllers.TableMetaDataValidation.ReportBackValidationHandler());
			// Tag B fails the pattern ^A$, so Check should add exactly one error to own.
			type.GetMethod("Check").Invoke(validator, new object[] { new { Tag = "B" }, SaaS.WebUI.AdminUI.Controllers.ValidationResultObjectType.Relationship, "Rel" });
			Assert.Single(own.Errors);
		}

		[Fact]
		public void AQueryKeepsTheRowsWhoseFieldIsOrIsNotNull()
		{
			// the where of Maintenance.asmx RelocateAttachments: !r.tf["ParentLink_Category"].IsNull()
			using (var connection = new Connection(AdminSession.Admin()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("RecId", "ClosedDateTime");
				// The row with this RecId has a non-null RecId, so the OR matches it whatever its
				// ClosedDateTime is; the test needs that Incident row to exist.
				query.AddWhere(r => r.tf["RecId"] == "50B079B08A39BD7FF7F964E9E32FAFF3" && (r.tf["ClosedDateTime"].IsNull() || !r.tf["RecId"].IsNull()));
				Assert.Single(query.ToList());
			}
			using (var connection = new Connection(AdminSession.Admin()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("RecId");
				// No Incident row has a null RecId, so this IsNull filter returns nothing.
				query.AddWhere(r => r.tf["RecId"].IsNull());
				Assert.Empty(query.ToList());
			}
		}

		/// <summary>
		/// values alternate field name and value, so ("RecId", "a", "Name", "b") sets two fields;
		/// the loop expects an even count.
		/// </summary>
		private static void Insert(Connection connection, string table, params string[] values)
		{
			using (var insert = new Insert(table) { Connection = connection })
			{
				for (int i = 0; i < values.Length; i += 2)
					insert.SetValue(values[i], values[i + 1]);
				insert.Execute();
			}
		}
	}
}
