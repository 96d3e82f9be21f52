/*
 * Drives the record save and link paths against the seeded tenant database, each test on a fresh
 * Admin session from RecordSession.Admin. Results are checked either from the returned response or
 * by reading the tables back with Query. Private or internal methods, such as FormService's
 * GetFormDefinitionAndData and the container ops' counterpart lookup, are reached by reflection,
 * so a renamed or re-signed method shows up here as a null reference or an invocation error, not
 * as a compile error. Rows the tests insert carry GUID-based values so reruns against the same
 * database don't collide.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer;
using SaaS.Shared;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Records
{
	public class RecordJobTests
	{
		/// <summary>
		/// Record id of an incident already in the seeded data; the form test reads its Subject and
		/// Status, and the counterpart test uses it as a delete op's id.
		/// </summary>
		private const string SeededIncident = "50B079B08A39BD7FF7F964E9E32FAFF3";

		/// <summary>
		/// Invokes the private static method with the form name, the record id, a null third
		/// argument and the session; Data.Objects is keyed by record id, so a missing record fails
		/// as a KeyNotFoundException.
		/// </summary>
		[Fact]
		public void GetFormDataAnswersTheSeededIncidentsFieldValues()
		{
			var session = RecordSession.Admin();

			// FormService.GetFormData's body: the form's definition and the record's data
			var result = (FormServiceResult)typeof(FormService).GetMethod("GetFormDefinitionAndData", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { "Incident.Form", SeededIncident, null, session });

			var values = result.Data.Objects[SeededIncident].Values;
			Assert.Equal("Printer on floor 2 does not print", values["Subject"]);
			Assert.Equal("Active", values["Status"]);
		}

		/// <summary>
		/// Inserts one incident through SaveDataExecuteAction, then reads the row back to check
		/// that Status_Valid was filled in from the saved Status text.
		/// </summary>
		[Fact]
		public void SaveDataExecuteActionInsertsAnIncidentRow()
		{
			var session = RecordSession.Admin();
			string subject = "Keyboard missing keys " + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			// (new1) is the unsaved record's placeholder key; after the save, the response maps
			// that placeholder to the real RecId in newObjectIds.
			var data = new SerializableDictionary<string, SaveDataItem>
			{
				["(new1)"] = new SaveDataItem
				{
					op = "insert", objectId = "(new1)", objectType = "Incident#",
					values = new SerializableDictionary<string, object> { ["Subject"] = subject, ["Status"] = "Logged" }
				}
			};

			// what Save.SaveDataExecuteAction hands the save to
			SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());

			// The errors' text becomes the failure message; the ?. covers a response whose errors
			// is null.
			Assert.True(response.status == "OK", response.errors?.GetMessageText());
			string recId = response.newObjectIds["(new1)"];
			using (var connection = RecordSession.Open(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Subject", "Status", "Status_Valid");
				query.AddWhere(r => r.tf["RecId"] == recId);
				var row = query.Select(r => new { Subject = r.tf["Subject"].GetString(), Status = r.tf["Status"].GetString(), StatusValid = r.tf["Status_Valid"].GetString() }).Single();
				Assert.Equal(subject, row.Subject);
				Assert.Equal("Logged", row.Status);
				Assert.Equal("B5270D313D8E18C2A5C8DB9D5E809F80", row.StatusValid); // the validation list's Logged row
			}
		}

		/// <summary>
		/// Inserts and links in one ObjectTransaction; errors is checked only after the using
		/// block, once ExecuteAndCommit has run.
		/// </summary>
		[Fact]
		public void ANewEmployeeIsLinkedToARoleThroughTheRoleAssignments()
		{
			var session = RecordSession.Admin();
			// The id is made before the transaction so that AddInsert and AddLink can name the
			// same not-yet-saved record.
			string login = "guest" + System.Guid.NewGuid().ToString("N").Substring(0, 8), recId = DataModel.GetNewRecordId();
			var errors = new SaveResponseErrors();

			// what guest self-registration does: insert the employee (a group subtype) and link it to its role
			using (var transaction = new ObjectTransaction(session))
			{
				transaction.AddInsert(true, "Profile#Employee", recId, new Dictionary<string, object> { ["LoginID"] = login, ["FirstName"] = "Vera", ["LastName"] = "Guest" }, errors);
				transaction.AddLink(true, "Profile#Employee", recId, "Frs_def_role#", "91474FACB4801736E027F22BFE98C48F", "");
				transaction.ExecuteAndCommit(errors, new ExecuteAction());
			}

			Assert.False(errors.HasErrors(), errors.GetMessageText());
			using (var connection = RecordSession.Open(session))
			using (var profile = new Query { Connection = connection })
			using (var query = new Query { Connection = connection })
			{
				profile.AddTable("Profile");
				profile.AddFields("RecId", "DisplayName");
				profile.AddWhere(r => r.tf["LoginID"] == login);
				// Single throws unless exactly one profile has the login, so a lost insert fails
				// here rather than on the name.
				var employee = profile.Select(r => new { Id = r.tf["RecId"].GetString(), Name = r.tf["DisplayName"].GetString() }).Single();
				string employeeId = employee.Id;
				Assert.Equal("Vera Guest", employee.Name); // the employee's before-save rule (99h-displayname.sql)
				// The assignment row holds the employee as SourceID and the role as TargetID;
				// exactly one role must be linked.
				query.AddTable("Frs_def_role_assignment");
				query.AddFields("TargetID");
				query.AddWhere(r => r.tf["SourceID"] == employeeId);
				Assert.Equal(new[] { "91474FACB4801736E027F22BFE98C48F" }, query.Select(r => r.tf["TargetID"].GetString()).ToList()); // SelfService
			}
		}

		/// <summary>
		/// Two CreateNewObject calls with the same data must answer consecutive IncidentNumber
		/// values, so the counter advances by one per call; for example, 10005 on the first call
		/// requires 10006 on the second.
		/// </summary>
		[Fact]
		public void CreateNewObjectGivesANewIncidentItsNumberCreatorAndStatusFromTheRules()
		{
			var session = RecordSession.Admin();
			var newData = new ObjectCommandData { ObjectId = "(new1)", ObjectType = "Incident#", Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Subject", Value = "Mouse" } } };

			// what Save.CreateNewObject answers: the rule's default values (counter, login, literal) for the new record
			var first = SaveBatch.CreateNewObject(session, newData).newObjectValues["(new1)"];
			var second = SaveBatch.CreateNewObject(session, newData).newObjectValues["(new1)"];

			Assert.Equal("Admin", first["CreatedBy"]);
			Assert.Equal("Logged", first["Status"]);
			Assert.Equal(System.Convert.ToInt64(first["IncidentNumber"]) + 1, System.Convert.ToInt64(second["IncidentNumber"]));
		}

		/// <summary>
		/// The same counter and first-status check, for a service request and for an assignment
		/// task.
		/// </summary>
		[Theory]
		[InlineData("ServiceReq#", "ServiceReqNumber", "Submitted")]
		[InlineData("Task#Assignment", "AssignmentID", "Logged")]
		public void CreateNewObjectGivesANewRequestOrAssignmentItsNumberAndFirstStatusFromTheRules(string type, string number, string status)
		{
			var session = RecordSession.Admin();
			var newData = new ObjectCommandData { ObjectId = "(new1)", ObjectType = type, Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Subject", Value = "Headset" } } };

			var first = SaveBatch.CreateNewObject(session, newData).newObjectValues["(new1)"];
			var second = SaveBatch.CreateNewObject(session, newData).newObjectValues["(new1)"];

			Assert.Equal(status, first["Status"]);
			Assert.Equal(System.Convert.ToInt64(first[number]) + 1, System.Convert.ToInt64(second[number]));
		}

		/// <summary>
		/// Inserts a bare Change row and links it to a seeded computer CI. It checks the link
		/// through IsLinked and the resource view, then unlinks from the CI's side and checks that
		/// the link is gone.
		/// </summary>
		[Fact]
		public void LinkObjectsLinksAChangeToAComputerCIThroughFusionLink()
		{
			var session = RecordSession.Admin();
			string change = System.Guid.NewGuid().ToString("N").ToUpperInvariant(), pc = "5838EDF3565465D2ADDC6484CFEEC458"; // PC-0001, a CI#Computer
			using (var connection = RecordSession.Open(session))
			using (var insert = new Insert("Change") { Connection = connection })
			{
				// Insert writes straight to the Change table with only RecId and Subject, so no
				// save rules run for the change.
				insert.SetValue("RecId", change);
				insert.SetValue("Subject", "Replace the PC");
				insert.Execute();
			}

			// FormService.LinkObjects' body: the relationship of Change# and CI#Computer is found (on CI#), then the link is saved once
			Assert.True(HEAT.ObjectMatching.Controllers.ObjectMatchingController.HasRelationship("Change#", "CI#Computer", session));
			// Checked first, so the later true result can only come from this transaction.
			Assert.False(ObjectTransaction.IsLinked("Change#", "CI#Computer", change, pc, "", session));
			var errors = new SaveResponseErrors();
			using (var transaction = new ObjectTransaction(session))
			{
				// Execute and Commit are called separately here; the SaveAndActionResponse passed
				// to Execute is not read afterwards.
				transaction.AddLink(false, "Change#", change, "CI#Computer", pc, string.Empty);
				transaction.Execute(errors, new ExecuteAction(), new SaveAndActionResponse());
				transaction.Commit();
			}

			Assert.False(errors.HasErrors(), errors.GetMessageText());
			Assert.True(ObjectTransaction.IsLinked("Change#", "CI#Computer", change, pc, "", session));
			// the resource view reads the change's CIs through the named relationship: the change is the link's source
			Assert.Equal("[{\"id\":\"5838EDF3565465D2ADDC6484CFEEC458\",\"name\":\"PC-0001\",\"type\":\"Computer\"}]",
				SaaS.WebUI.ResourceView.ResourceViewController.getCIResource(change, session));

			// Save's op unlink (the CI under its change) removes that link row again
			using (var transaction = new ObjectTransaction(session))
			{
				// The unlink names the CI first and the change second, while IsLinked still asks
				// from the change's side, so removing the link from either side must clear the
				// same link.
				transaction.AddUnlink(true, "CI#Computer", pc, "Change#", change, string.Empty);
				transaction.Execute(errors, new ExecuteAction(), new SaveAndActionResponse());
				transaction.Commit();
			}
			Assert.False(errors.HasErrors(), errors.GetMessageText());
			Assert.False(ObjectTransaction.IsLinked("Change#", "CI#Computer", change, pc, "", session));
		}

		/// <summary>
		/// Reflects into the internal GetCounterpartRelationship with the relationship name
		/// Incident, a delete op on the seeded incident and the FRS_MyItem# key, and checks the
		/// foreign key field it reports.
		/// </summary>
		[Fact]
		public void ASavesContainerCheckTakesTheReverseOfARelationshipOnlyTheOtherObjectDefines()
		{
			// a My Item names its incident by its relationship Incident, which Incident# does not define: the incident's side is derived from it
			var session = RecordSession.Admin();
			using (var transaction = new ObjectTransaction(session))
			{
				var op = new ObjectTransaction.ObjectOp(ObjectTransaction.ObjectOp.Kind.Delete, SeededIncident, "Incident#", transaction);
				var rel = (KeyValuePair<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData>)typeof(ObjectTransaction).Assembly
					.GetType("DataLayer.ObjectTransactionContainerOps").GetMethod("GetCounterpartRelationship", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { "Incident", op, new KeyValuePair<string, List<global::DataLayer.ObjectGraph.ObjectRelationshipInfo>>("FRS_MyItem#", null), null, session });

				Assert.Equal("(other)ParentLink_RecID", rel.Value.ForeignKey.FKField);
			}
		}

		/// <summary>
		/// Has no asserts: it passes as long as starting and committing a database transaction on
		/// the test thread raises no exception after the ServiceHost was opened on that same
		/// thread.
		/// </summary>
		[Fact]
		public void AServiceHostOpenedOnARequestThreadLeavesNoAmbientTransactionForTheThreadsNextSave()
		{
			var session = RecordSession.Admin();
			// Port 0 lets the OS pick a free port; the listener is stopped at once so the
			// ServiceHost can bind that port.
			var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			free.Start();
			int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			// what Mono's SvcHttpHandler does at a .svc's first call on the request's pool thread: open the service's host with
			// the web root's nameless service behaviour (metadata over httpGet, WcfHttpContextBehavior)
			var host = new System.ServiceModel.ServiceHost(typeof(SaaS.WebUI.KnowledgeManagement.services.KBUpload), new System.Uri("http://127.0.0.1:" + port + "/kb"));
			host.AddServiceEndpoint(typeof(SaaS.WebUI.KnowledgeManagement.services.IKBUpload), new System.ServiceModel.BasicHttpBinding(), "");
			host.Description.Behaviors.Add(new System.ServiceModel.Description.ServiceMetadataBehavior { HttpGetEnabled = true });
			host.Description.Behaviors.Add(new SaaS.WebUI.WcfHttpContextBehavior());
			try
			{
				host.Open();

				using (var connection = RecordSession.Open(session))
				using (var transaction = connection.StartTransaction()) // what ObjectTransaction.Execute starts for a save
					transaction.Commit();
			}
			finally
			{
				// Abort tears the host down without a graceful close, and it runs even when Open
				// or the transaction throws.
				host.Abort();
			}
		}

		/// <summary>
		/// The counter check for knowledge documents; status and creator are not checked here.
		/// </summary>
		[Fact]
		public void CreateNewObjectGivesANewKnowledgeArticleItsNumberFromTheCounter()
		{
			var session = RecordSession.Admin();
			var newData = new ObjectCommandData { ObjectId = "(new1)", ObjectType = "FRS_Knowledge#Document", Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Title", Value = "Pair a headset" } } };

			var first = SaveBatch.CreateNewObject(session, newData).newObjectValues["(new1)"];
			var second = SaveBatch.CreateNewObject(session, newData).newObjectValues["(new1)"];

			Assert.Equal(System.Convert.ToInt64(first["KnowledgeNumber"]) + 1, System.Convert.ToInt64(second["KnowledgeNumber"]));
		}

		/// <summary>
		/// A string that isn't a date, handed in for ResolvedDateTime, makes GetDefaultValues throw
		/// instead of answering defaults.
		/// </summary>
		[Fact]
		public void NewRecordDefaultsRefuseAnOverridingValueTheFieldCannotTake()
		{
			var session = RecordSession.Admin();

			// the new-record form's defaults with a value handed in for one of its fields (FormData.GetFormDefaultData)
			var overridings = new Dictionary<string, string> { ["ResolvedDateTime"] = "not a date" };

			Assert.Throws<ObjectTransactionException>(() => ObjectSave.GetDefaultValues(session, "Incident#", "(new1)", new string[0], null, null, overridings));
		}
	}
}
