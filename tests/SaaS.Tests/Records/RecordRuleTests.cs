/*
 * Covers what surrounds a save: rules applied by CreateNewObject and SaveDataExecuteAction,
 * metadata read from JSON into typed classes, business rules split into type and instance rules,
 * and queries answered by GridData2 and ObjectQueryController. Tests that change the seeded
 * database either undo the change or reset it first: the created incident is deleted, and Priority
 * is set to 3 before each run of the escalation action. ObjectQueryController is resolved through
 * the Ninject kernel, which the tests register on demand, with FixedSession standing in for the
 * session service.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Handlers;
using Xunit;

namespace SaaS.Tests.Records
{
	public class RecordRuleTests
	{
		/// <summary>
		/// CreateNewObject answers the new RecId under the (new1) placeholder; the test reads
		/// Subject back by that id, then deletes the row on a second connection.
		/// </summary>
		[Fact]
		public void CreateNewObjectWritesTheRecordItAnswers()
		{
			// Save.asmx/CreateNewObject
			var session = RecordSession.Admin();
			var command = new ObjectCommandData { ObjectId = "(new1)", ObjectType = "Incident#", Fields = new List<ObjectCommandDataFieldValue>
				{ new ObjectCommandDataFieldValue { Name = "Subject", Value = "Docking station hums" }, new ObjectCommandDataFieldValue { Name = "Status", Value = "Logged" } } };

			var response = SaveBatch.CreateNewObject(session, command);

			Assert.Equal("OK", response.status);
			string recId = response.newObjectIds["(new1)"];
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddField("Subject");
				query.AddWhere(r => r.tf["RecId"] == recId);
				Assert.Equal("Docking station hums", query.Select(r => r.tf["Subject"].FetchString()).Single());
			}
			using (var connection = new Connection(session))
			using (var delete = new Delete("Incident") { Connection = connection })
			{
				delete.AddWhere(r => r.tf["RecId"] == recId);
				delete.Execute();
			}
		}

		/// <summary>
		/// Creates a new business object with the fields Name and Bin and adds an always-true
		/// required rule on Bin. It expects a save without Bin to be refused and a save with Bin to
		/// be accepted.
		/// </summary>
		[Fact]
		public void ARequiredRuleOfADesignerMadeObjectRefusesASaveWithoutItsField()
		{
			// a new object's rules row carries no validation-on-save list; its required rule is checked all the same
			var session = RecordSession.Admin();
			// A random suffix gives each run a new object name; the test doesn't delete the object
			// it creates.
			string name = "Shelf" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
			Assert.True(SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.CreateBusinessObject(session, SaaS.Tests.Admin.AdminJobTests.NewObjectDefinition(name, session, "Name", "Bin"),
				new Dictionary<string, string>(), System.DateTime.UtcNow).Ok);
			// The rules are read writable, changed and written back with Update; the two saves
			// below come after the Update, so the stored rule applies to them.
			var rules = Meta.Writable.Get<RuleMetaData>(name + "#", session);
			rules.RequiredExpressions.Add("Bin", SaaS.WebUI.MVC.DirectControllers.TreeSampleController.ParseExpression("$(true)", session, name + "#"));
			Meta.Writable.Update(rules, session);

			var withoutBin = SaveBatch.CreateNewObject(session, new ObjectCommandData { ObjectId = "(new1)", ObjectType = name + "#", Fields = new List<ObjectCommandDataFieldValue>
				{ new ObjectCommandDataFieldValue { Name = "Name", Value = "Top shelf" } } });
			var withBin = SaveBatch.CreateNewObject(session, new ObjectCommandData { ObjectId = "(new1)", ObjectType = name + "#", Fields = new List<ObjectCommandDataFieldValue>
				{ new ObjectCommandDataFieldValue { Name = "Name", Value = "Low shelf" }, new ObjectCommandDataFieldValue { Name = "Bin", Value = "B7" } } });

			// Any status other than OK counts as the refusal.
			Assert.NotEqual("OK", withoutBin.status);
			Assert.Equal("OK", withBin.status);
		}

		/// <summary>
		/// Runs the escalation action on a seeded incident twice, first with actualObjectType set
		/// and then with it null. Priority is reset to 3 before each run, so a 1 in the answer can
		/// only come from the action.
		/// </summary>
		[Fact]
		public void AnActionShownToTheClientRunsAfterwardsAsDefined()
		{
			var session = RecordSession.Admin();
			const string escalate = "3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f"; // Update Object: Priority = 1 (15-escalation.sql)
			// what Action.asmx/GetActionDefinition and ClientData.TakeAction read first: the definition printed for the client
			SaaS.WebUI.QuickActions.QuickActionsController.GetActionDefinition(escalate, session, null);
			using (var connection = new Connection(session))
			using (var update = new Update("Incident") { Connection = connection })
			{
				update.SetValue("Priority", "3");
				update.AddWhere(r => r.tf["RecId"] == "F46F4DCACD45565A33E247E71CA7C932");
				update.Execute();
			}

			var ap = new ActionParams { FormParams = new FormActionParams { actionId = escalate, objectId = "F46F4DCACD45565A33E247E71CA7C932", actualObjectType = "Incident#" } };
			// The save dictionary is empty, so no field values are saved and only the action in ap
			// changes the incident.
			var response = SaveBatch.SaveDataExecuteAction(session, true, new Dictionary<string, SaveDataItem>(), ap, new ExecuteAction(), null, new List<PromptData>());

			Assert.Equal("1", response.newObjectValues["F46F4DCACD45565A33E247E71CA7C932"]["Priority"]);

			// Save.asmx without actualObjectType (ClientData.TakeAction): the change-log states come first, the type from the action
			ap.FormParams.actualObjectType = null;
			// changeLog starts null and may be set through ref by IsChangeLogRequired before it is
			// passed as the extra last argument of the second run.
			Dictionary<string, ChangeLogState> changeLog = null;
			using (var connection = new Connection(session))
			using (var update = new Update("Incident") { Connection = connection })
			{
				update.SetValue("Priority", "3");
				update.AddWhere(r => r.tf["RecId"] == "F46F4DCACD45565A33E247E71CA7C932");
				update.Execute();
			}
			SaaS.WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(session, ap.FormParams, ref changeLog);
			response = SaveBatch.SaveDataExecuteAction(session, true, new Dictionary<string, SaveDataItem>(), ap, new ExecuteAction(), null, new List<PromptData>(), changeLog);
			// errors must be null, not just empty, after the second run.
			Assert.Null(response.errors);
			Assert.Equal("1", response.newObjectValues["F46F4DCACD45565A33E247E71CA7C932"]["Priority"]);

			// Workspace.asmx/EvalExpression: a function of the session
			Assert.Equal("Admin", ExpressionFunction.EvalFunctionExpression("$(CurrentLoginId())", session));
		}

		/// <summary>
		/// Deserializes a form and a layout from literal JSON and checks that each control and view
		/// becomes the class its Category or Type selects. A combo control gives
		/// FormLinkFieldControlMetaData, and the List and Form views give the list and form view
		/// interfaces.
		/// </summary>
		[Fact]
		public void FormControlsAndLayoutViewsAreReadAsTheClassTheirJsonNames()
		{
			var form = JsonObject.JsonToObject<FormMetaData>(
				"{\"Name\":\"F\",\"Controls\":{\"c1\":{\"Name\":\"c1\",\"Category\":\"text\",\"FieldRef\":\"Subject\"},\"c2\":{\"Name\":\"c2\",\"Category\":\"combo\",\"FieldRef\":\"Status\"}}}");
			var layout = JsonObject.JsonToObject<LayoutMetaData>(
				"{\"Name\":\"L\",\"Views\":[{\"Name\":\"List\",\"Type\":\"List\",\"GridName\":\"G\"},{\"Name\":\"Form\",\"Type\":\"Form\",\"MainFormName\":\"F\"}]}");

			var fields = new List<string>();
			// Each DisplayFields call appends its control's FieldRef to the shared list; the
			// assert expects the controls in JSON order, c1 then c2.
			foreach (var control in form.Controls.Values)
				control.DisplayFields(fields);
			Assert.Equal(new[] { "Subject", "Status" }, fields);
			Assert.IsType<FormLinkFieldControlMetaData>(form.Controls["c2"]);
			Assert.Equal("G", Assert.IsAssignableFrom<IListViewMetaData>(layout.Views[0]).GridName);
			Assert.IsAssignableFrom<IFormViewMetaData>(layout.Views[1]);
		}

		/// <summary>
		/// A Standard table's AllTableRefs holds only its own ref and it isn't a base type, while a
		/// Group table reports IsGroupBase.
		/// </summary>
		[Fact]
		public void AStandardTableNamesOnlyItselfAndASubtypeItsGroupToo()
		{
			// the kinds the metadata loader sets are the kinds the rest of the data layer switches on
			var standard = new TableMetaData { TableRef = "Incident#", ObjectType = ObjectType.Standard };

			Assert.Equal(new[] { "Incident#" }, standard.AllTableRefs());
			Assert.False(standard.IsBaseType());
			Assert.True(new TableMetaData { TableRef = "Profile#", ObjectType = ObjectType.Group }.IsGroupBase());
		}

		/// <summary>
		/// Inserts three Incident# rules: a plain one, a disabled one and one tied to a record. It
		/// checks that the type rules keep only the plain one and the instance rules only the tied
		/// one.
		/// </summary>
		[Fact]
		public void TypeRulesLeaveOutDisabledRulesAndRulesThatOneRecordOwns()
		{
			var session = RecordSession.Admin();
			using (var connection = RecordSession.Open(session))
			{
				var table = Meta.Readonly.Get<ITableMetaData>("Incident#", session);
				// The transaction is never committed; the lookups run on this same connection, so
				// they read the rows it inserted.
				connection.StartTransaction();
				InsertRule(connection, "RecordsTypeRule", null, false);
				InsertRule(connection, "RecordsDisabledRule", null, true);
				InsertRule(connection, "RecordsInstanceRule", "50B079B08A39BD7FF7F964E9E32FAFF3", false);

				var action = new ExecuteAction();
				var typeRules = action.GetObjectTypeRules(session, new Dictionary<string, List<SaaS.ComponentConfigDefinition.BusinessRuleDef>>(), table, connection).Select(r => r.Name).ToList();
				// Instance rules are looked up by record id, which matches the ObjectId the third
				// rule was inserted with.
				var instanceRules = action.GetObjectInstanceRules(session, "50B079B08A39BD7FF7F964E9E32FAFF3", connection).Select(r => r.Name).ToList();

				Assert.Contains("RecordsTypeRule", typeRules);
				Assert.DoesNotContain("RecordsDisabledRule", typeRules);
				Assert.DoesNotContain("RecordsInstanceRule", typeRules);
				Assert.Equal(new[] { "RecordsInstanceRule" }, instanceRules);
			}
		}

		/// <summary>
		/// Requests the first page of two rows of Incident.Grid, sorted by IncidentNumber
		/// descending; total counts every matching row, not just the page.
		/// </summary>
		[Fact]
		public void GridRowsComeSortedAndPagedFromTheGridsColumns()
		{
			var session = RecordSession.Admin();
			// descending: incidents saved without a number sort last, as on SQL Server
			var grid = new GridData2(new GridParams { GridDefName = "Incident.Grid", StartRow = 0, PageSize = 2, SortField = "IncidentNumber", SortDirection = "DESC" }, session);

			var answer = Newtonsoft.Json.Linq.JObject.Parse(grid.GetRows());

			Assert.True((int)answer["total"] >= 3);
			// f0 is the first grid column, IncidentNumber according to the mapping checked below.
			// As int?, a missing number reads as null, and a comparison with null is false in C#,
			// so a null on the page fails the order check.
			var numbers = answer["rows"].Select(r => (int?)r["f0"]).ToList();
			Assert.Equal(2, numbers.Count);
			// For example, 10005 then 10004 passes, while 10002 then 10001 does not.
			Assert.True(numbers[0] > numbers[1] && numbers[1] >= 10002);
			Assert.Equal("IncidentNumber", (string)answer["fields"][0]["mapping"]);
		}

		[Fact]
		public void ObjectQueryRunsThroughTheKernelAndKeepsToTheMastersRelatedRecords()
		{
			var session = RecordSession.Admin();
			// RegisterModules is tried at most twice while Application is still null. A
			// TypeLoadException from a try is swallowed and the loop tries again, stopping as soon
			// as Application is set.
			for (int i = 0; SaaS.WebUI.NinjectUtils.Application == null && i < 2; i++)
				try { SaaS.WebUI.NinjectUtils.RegisterModules(null); } catch (System.TypeLoadException) { }
			// the controller and its query runner as the kernel makes them for DirectRouter/Index, with the test's session
			var controller = Ninject.ResolutionExtensions.Get<SaaS.WebUI.MVC.DirectControllers.ObjectQueryController>(SaaS.WebUI.NinjectUtils.Kernel,
				new Ninject.Parameters.ConstructorArgument("sessionService", new FixedSession { SessionContext = session }, true));
			// the CIs of change 30001 (one FusionLink CIAssociatedChange to SRV-MAIL), not every CI
			var query = new HEAT.WebUI.ClientObjectQuery.Query { ObjectName = "CI#", Fields = { "Name" },
				DependentInfo = new HEAT.WebUI.ClientObjectQuery.QueryDependentInfo { MasterObjectTableRef = "Change#", MasterObjectId = "C34BE4CFA15C5B7C3A350B791A9F86DF", RelationshipTag = "" } };

			// Each answered row keys its values f0, f1 and so on by the field's position in
			// Fields.
			var answer = (HEAT.WebUI.ClientObjectQuery.Response)controller.RunQuery(query, 0, 0, 20).Data;

			Assert.Equal(1, answer.Total);
			Assert.Equal("SRV-MAIL", answer.Data.Single()["f0"]);
			query.Fields.Add("NoSuchField");
			// ThrowsAny accepts any exception type; only the message must name the unknown field.
			Assert.Contains("NoSuchField", Assert.ThrowsAny<System.Exception>(() => controller.RunQuery(query, 0, 0, 20)).Message);
		}

		/// <summary>
		/// Runs two queries on one controller. A Subject filter with a date upper bound must give
		/// one row, then a single same-day date filter must give exactly two subjects.
		/// </summary>
		[Fact]
		public void ObjectQueryKeepsToItsFieldFiltersAsTheGridFilterComparesThem()
		{
			var session = RecordSession.Admin();
			for (int i = 0; SaaS.WebUI.NinjectUtils.Application == null && i < 2; i++)
				try { SaaS.WebUI.NinjectUtils.RegisterModules(null); } catch (System.TypeLoadException) { }
			var controller = Ninject.ResolutionExtensions.Get<SaaS.WebUI.MVC.DirectControllers.ObjectQueryController>(SaaS.WebUI.NinjectUtils.Kernel,
				new Ninject.Parameters.ConstructorArgument("sessionService", new FixedSession { SessionContext = session }, true));
			// a string field matches by containment, a date field compares lt/gt and "eq" is that day
			var query = new HEAT.WebUI.ClientObjectQuery.Query { ObjectName = "Incident#", Fields = { "Subject" }, FieldFilters = new List<HEAT.WebUI.ClientObjectQuery.QueryFieldFilter> {
				new HEAT.WebUI.ClientObjectQuery.QueryFieldFilter { FieldName = "Subject", Op = "eq", Value = "read only" },
				new HEAT.WebUI.ClientObjectQuery.QueryFieldFilter { FieldName = "CreatedDateTime", Op = "lt", Value = "2025-03-10" } } };

			var readOnly = (HEAT.WebUI.ClientObjectQuery.Response)controller.RunQuery(query, 0, 0, 20).Data;
			query.FieldFilters = new List<HEAT.WebUI.ClientObjectQuery.QueryFieldFilter> { new HEAT.WebUI.ClientObjectQuery.QueryFieldFilter { FieldName = "CreatedDateTime", Op = "eq", Value = "2025-03-03" } };
			var sameDay = (HEAT.WebUI.ClientObjectQuery.Response)controller.RunQuery(query, 0, 0, 20).Data;

			Assert.Equal("Shared drive is read only", readOnly.Data.Single()["f0"]);
			// No sort is requested, so the subjects are sorted before comparing.
			Assert.Equal(new[] { "Mail client crashes on start", "Shared drive is read only" }, sameDay.Data.Select(r => (string)r["f0"]).OrderBy(t => t));
		}

		/// <summary>
		/// Filters Incident# by a Boolean flag and an IncidentNumber range, where 44003 &lt; n &lt;
		/// 44006 leaves 44004 and 44005. It then checks the answered types: numbers as int, the
		/// flag as false, LastModDateTime as DateTime and a milestone's PercentComplete as decimal.
		/// </summary>
		[Fact]
		public void ObjectQueryFiltersFlagAndNumberFieldsByValueAndAnswersTheirValues()
		{
			var session = RecordSession.Admin();
			for (int i = 0; SaaS.WebUI.NinjectUtils.Application == null && i < 2; i++)
				try { SaaS.WebUI.NinjectUtils.RegisterModules(null); } catch (System.TypeLoadException) { }
			var controller = Ninject.ResolutionExtensions.Get<SaaS.WebUI.MVC.DirectControllers.ObjectQueryController>(SaaS.WebUI.NinjectUtils.Kernel,
				new Ninject.Parameters.ConstructorArgument("sessionService", new FixedSession { SessionContext = session }, true));
			// the metadata's Boolean and Integer fields compare as flag and number (not LIKE); numbers, flags and dates come back
			var query = new HEAT.WebUI.ClientObjectQuery.Query { ObjectName = "Incident#", Fields = { "Subject", "IncidentNumber", "IsWorkAround", "LastModDateTime" },
				FieldFilters = new List<HEAT.WebUI.ClientObjectQuery.QueryFieldFilter> {
				new HEAT.WebUI.ClientObjectQuery.QueryFieldFilter { FieldName = "IsWorkAround", Op = "eq", Value = "false" },
				new HEAT.WebUI.ClientObjectQuery.QueryFieldFilter { FieldName = "IncidentNumber", Op = "gt", Value = "44003" },
				new HEAT.WebUI.ClientObjectQuery.QueryFieldFilter { FieldName = "IncidentNumber", Op = "lt", Value = "44006" } } };

			var rows = ((HEAT.WebUI.ClientObjectQuery.Response)controller.RunQuery(query, 0, 0, 20).Data).Data.OrderBy(r => r["f1"]).ToList();

			Assert.Equal(new object[] { 44004, 44005 }, rows.Select(r => r["f1"]));
			// The flag is compared as a boxed bool, so a "false" string in the row would not pass.
			Assert.All(rows, r => Assert.Equal(false, r["f2"]));
			// Only the date part is compared, not the time of day.
			Assert.Equal(new System.DateTime(2025, 4, 7), ((System.DateTime)rows[0]["f3"]).Date);
			// the metadata's Decimal fields (a milestone's PercentComplete) come back too
			var milestones = ((HEAT.WebUI.ClientObjectQuery.Response)controller.RunQuery(new HEAT.WebUI.ClientObjectQuery.Query { ObjectName = "ChangeMilestone#", Fields = { "Subject", "PercentComplete" } }, 0, 0, 50).Data).Data;
			// 40.00m is a decimal literal; a boxed int or double 40 would not equal it.
			Assert.Equal(40.00m, milestones.Single(r => (string)r["f0"] == "Upgrade")["f1"]);
		}

		private class FixedSession : HEAT.WebUI.ISimpleSessionService
		{
			public ISessionContext SessionContext { get; set; }
			public bool HasSession => true;
		}

		/// <summary>
		/// Writes one business rule row for Incident# on the given connection, so it lands inside
		/// whatever transaction that connection has open. A null objectId makes it a type rule, and
		/// a record id makes it that record's rule.
		/// </summary>
		private static void InsertRule(Connection connection, string name, string objectId, bool disable)
		{
			// Name, TableRef, ActionType, ObjectId and Disable are written both as columns and
			// inside the JSON Definition built from this object.
			var rule = new SaaS.ComponentConfigDefinition.BusinessRuleDef
			{
				Name = name, TableRef = "Incident#", ActionType = "UpdateObject", ObjectId = objectId, Disable = disable,
				TriggerEvent = SaaS.ComponentConfigDefinition.BusinessRuleDef.Event.Update,
				ActionDefinition = new UpdateObjectActionMetaData { ActionType = "UpdateObject", TableRef = "Incident#", FieldValues = new List<FieldValue>() }
			};
			using (var insert = new Insert("Frs_def_businessrules") { Connection = connection })
			{
				insert.SetValue("RecId", ODB.NewGuid());
				insert.SetValue("Name", name);
				insert.SetValue("TableRef", "Incident#");
				insert.SetValue("ActionType", "UpdateObject");
				insert.SetValue("ObjectId", objectId);
				insert.SetValue("Disable", disable);
				insert.SetValue("Definition", JsonObject.ObjectToJson(rule));
				insert.Execute();
			}
		}
	}
}
