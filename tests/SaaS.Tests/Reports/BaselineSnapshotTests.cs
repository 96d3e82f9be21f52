/*
 * Exercises the configuration-management baseline flow against the database. The tests insert
 * their own CI rows and link them with a named relationship. They save baseline definitions and
 * quick actions, run the actions through SaveBatch, and read the results back through the CM
 * controllers and helpers. Each test instance draws a fresh run suffix, and the ids and names
 * built from it keep its rows apart from other runs. Finally blocks delete those rows by the same
 * ids. The last test checks the direction and name of a CI map link on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceHelpers.ConfigurationManagement;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.Admin;
using SaaS.WebUI.ConfigurationManagement;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>The Baseline quick action takes a CI's snapshot and the Variance action compares the CI with it; CIs are linked by a named, directed CI relationship.</summary>
	public class BaselineSnapshotTests
	{
		/// <summary>
		/// Relationship id passed to SaveNamedRelationshipSimple; the map test reads a link saved
		/// with it back under the link name "Depends on".
		/// </summary>
		private const string DependsOn = "45000000000000000000000000000001";
		/// <summary>
		/// Eight uppercase hex characters from a new Guid; xUnit builds a new class instance for
		/// each test, so each test gets its own suffix.
		/// </summary>
		private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

		/// <summary>
		/// Pads to a 32-character record id: "PC" with run "1A2B3C4D" gives "PC1A2B3C4D" followed
		/// by 22 zeros; anything already 32 or longer is left as it is.
		/// </summary>
		private string Id(string name) => (name + _run).PadRight(32, '0');

		/// <summary>
		/// Inserts one row from the field/value pairs on its own connection, which is disposed
		/// after Execute.
		/// </summary>
		private static void Insert(ISessionContext session, string table, params (string Field, object Value)[] values)
		{
			using (var connection = new Connection(session))
			using (var insert = new Insert(table) { Connection = connection })
			{
				foreach (var value in values)
				{
					insert.SetValue(value.Field, value.Value);
				}
				insert.Execute();
			}
		}

		private static void Delete(ISessionContext session, string table, string field, string value)
		{
			using (var connection = new Connection(session))
			using (var delete = new Delete(table) { Connection = connection })
			{
				// The where clause matches every row whose field equals the value, so one call can
				// remove several rows.
				delete.AddWhere(r => r.tf[field] == (DataValue)value);
				delete.Execute();
			}
		}

		/// <summary>
		/// Stores the CI under the padded id, with Name set to the short name plus the run; that
		/// Name is what the baseline's $(Name) expression later picks up.
		/// </summary>
		private void AddCI(ISessionContext session, string id, string type, string description) =>
			Insert(session, "CI", ("RecId", Id(id)), ("Name", id + _run), ("CIType", type), ("Description", description));

		/// <summary>
		/// Runs a quick action on one record through SaveBatch, with nothing to save, an empty
		/// prompt list and the object type fixed to CI#Computer. A refusal comes back in the
		/// response's errors, not as an exception.
		/// </summary>
		private static SaveAndActionResponse Run(ISessionContext session, string actionId, string recId) =>
			SaveBatch.SaveDataExecuteAction(session, false, new Dictionary<string, SaveDataItem>(),
				new ActionParams { FormParams = new FormActionParams { actionId = actionId, objectId = recId, actualObjectType = "CI#Computer" } },
				new ExecuteAction(), null, new List<PromptData>());

		[Fact]
		public void TheBaselineActionSnapshotsTheDefinedFieldsOfACIAndItsLinkedServiceAndTheVarianceShowsLaterChanges()
		{
			// Admin session; the rows created below are removed in the finally block even when an
			// assertion fails.
			var session = AdminSession.Admin();
			try
			{
				AddCI(session, "PC", "Computer", "Laptop");
				AddCI(session, "SVC", "Service", "Mail");
				// The first id is stored as the link's target and the second as its source, as the
				// cleanup by TargetID PC here and by SourceID APP in the map test show.
				ServiceMapService.SaveNamedRelationshipSimple(session, Id("PC"), Id("SVC"), DependsOn);
				// Computer snapshots Name and Description and follows its CI#Service relationship
				// into the Service definition saved next, which snapshots only Description. That
				// gives the three snapshot rows counted below.
				new BSLDefController().SaveBslDefinition(new BSLItemDef { TableRef = "CI#Computer", DisplayName = "Computer" },
					new List<BSLFieldDef> { new BSLFieldDef { Name = "Name", DisplayName = "Name" }, new BSLFieldDef { Name = "Description", DisplayName = "Description" } },
					new List<BSLRelationshipDef> { new BSLRelationshipDef { Name = "CI#Service", DisplayName = "Service" } }, session);
				new BSLDefController().SaveBslDefinition(new BSLItemDef { TableRef = "CI#Service", DisplayName = "Service" },
					new List<BSLFieldDef> { new BSLFieldDef { Name = "Description", DisplayName = "Description" } }, null, session);
				// The baseline parameter evaluates $(Name) on the CI, so both baselines are named
				// "PC" plus the run.
				string action = QuickActionsController.CreateQuickAction(new BaselineActionMetaData
				{
					Name = "Baseline " + _run, TableRef = "CI#Computer", ActionType = QuickActionType.Baseline.ToString(),
					baselineParameters = new List<BaselineParameter> { new BaselineParameter { Parameter = "Name", ParameterType = "string", ExpressionText = "$(Name)" } }
				}, null, session);

				// First baseline, taken before the description changes.
				var first = Run(session, action, Id("PC"));
				Assert.True(first.errors == null || !first.errors.HasErrors(), first.errors?.GetMessageText());
				string pc = Id("PC");
				// Changes Description directly in the CI table, so the next baseline and the
				// variance have a difference to show.
				using (var connection = new Connection(session))
				using (var update = new Update("CI") { Connection = connection })
				{
					update.SetValue("Description", "Laptop, patched");
					update.AddWhere(r => r.tf["RecId"] == (DataValue)pc);
					update.Execute();
				}
				// Second baseline, taken after the change; it is read back below instead of being
				// checked here.
				Run(session, action, Id("PC"));

				// Baselines of the PC ordered by BaselineID; the two runs are expected to number 1
				// and 2.
				var baselines = CMController.GetBaseline("CI#Computer", Id("PC"), "", session).Data.Cast<Dictionary<string, object>>().OrderBy(b => b["BaselineID"]).ToList();
				Assert.Equal(new[] { "PC" + _run, "PC" + _run }, baselines.Select(b => (string)b["Name"]));
				Assert.Equal(new[] { 1m, 2m }, baselines.Select(b => (decimal)b["BaselineID"]));
				string b1 = (string)baselines[0]["RecId"], b2 = (string)baselines[1]["RecId"];
				// Snapshot rows of the first baseline; each row holds the object id at index 1,
				// the field at 2 and the value at 3.
				var info = CMController.GetBaselineInfo(b1, Id("PC"), "CI#Computer", session).Data.Cast<string[]>().ToList();
				Assert.Contains(info, r => r[1] == Id("SVC") && r[2] == "Description" && r[3] == "Mail");
				Assert.Equal(3, info.Count);

				// Baseline 1 against the live CI: only Description differs, from "Laptop" to
				// "Laptop, patched"; index 0 of the row is not checked.
				var variance = (string[])Assert.Single(CMHelper.GetVariance(b1, Id("PC"), "CI#Computer", session).Data);
				Assert.Equal(new[] { Id("PC"), "Description", "Laptop", "Laptop, patched" }, variance.Skip(1));
				// Baseline 1 against baseline 2 gives the same single row, because baseline 2 was
				// taken after that same change.
				Assert.Equal(variance, (string[])Assert.Single(CMController.GetBaselineComparison(b1, b2, Id("PC"), "CI#Computer", session).Data));

				// the Variance action records how the CI differs from its latest baseline, for the variance list and grid
				using (var connection = new Connection(session))
				using (var update = new Update("CI") { Connection = connection })
				{
					// A second change, made after both baselines, for the Variance action to
					// record.
					update.SetValue("Description", "Laptop, reimaged");
					update.AddWhere(r => r.tf["RecId"] == (DataValue)pc);
					update.Execute();
				}
				// A Variance quick action needs only its name, table and type, with no parameters.
				string varianceAction = QuickActionsController.CreateQuickAction(new QuickActionMetaData { Name = "Variance " + _run, TableRef = "CI#Computer", ActionType = QuickActionType.Variance.ToString() }, null, session);
				Run(session, varianceAction, Id("PC"));
				// The list, keyed by Name, labels each CI as its name followed by its type in
				// parentheses; the entry's data carries the RecId that the grid call takes as its
				// first argument.
				var listed = CMController.GetVaianceList("Name", session).Single(c => c.text == "PC" + _run + " ( Computer )");
				var grid = (string[])Assert.Single(CMController.GetVarianceDashbaordGrid((string)((JSObject)listed.data)["RecId"], listed.text, Id("PC"), "CI#Computer", session).Data);
				// Positions 1 to 3 of the grid row hold the CI id, the field and "Laptop,
				// reimaged".
				Assert.Equal(new[] { Id("PC"), "Description", "Laptop, reimaged" }, grid.Skip(1).Take(3));
				// A record without a baseline is refused with an error message, and no variance is
				// recorded for it.
				Assert.Contains("has no baseline", Run(session, varianceAction, "8486F85660BC26FD26E1F6DDC07BDF70").errors.GetMessageText());
			}
			finally
			{
				// Cleanup by id covers the link, both CIs, the baselines, the recorded variances
				// and every snapshot row of either CI.
				Delete(session, "CINamedRelLink", "TargetID", Id("PC"));
				Delete(session, "CI", "RecId", Id("PC"));
				Delete(session, "CI", "RecId", Id("SVC"));
				Delete(session, "Frs_Baseline", "ParentLink_RecID", Id("PC"));
				Delete(session, "Frs_data_Variance", "CILink_RecID", Id("PC"));
				Delete(session, "FRS_BaseLine_CI", "ObjectId", Id("PC"));
				Delete(session, "FRS_BaseLine_CI", "ObjectId", Id("SVC"));
			}
		}

		[Fact]
		public void ABaselineOfARecordWithoutADefinitionIsRefused()
		{
			var session = AdminSession.Admin();
			// The action is created first; the delete then drops the CI#Computer baseline
			// definition, so the run finds none.
			string action = QuickActionsController.CreateQuickAction(new BaselineActionMetaData
			{
				Name = "Baseline " + _run, TableRef = "CI#Computer", ActionType = QuickActionType.Baseline.ToString(), baselineParameters = new List<BaselineParameter>()
			}, null, session);
			Delete(session, "Frs_def_Baselinedef", "TableRef", "CI#Computer");

			var response = Run(session, action, "5838EDF3565465D2ADDC6484CFEEC458");

			// The refusal message names the table whose definition is missing.
			Assert.Contains("No baseline is defined for CI#Computer", response.errors.GetMessageText());
		}

		[Fact]
		public void ACIMapLinkHasADirectionAndAName()
		{
			var session = AdminSession.Admin();
			try
			{
				AddCI(session, "APP", "Service", "App");
				AddCI(session, "HOST", "Computer", "Host");

				// Stored with HOST as target and APP as source.
				ServiceMapService.SaveNamedRelationshipSimple(session, Id("HOST"), Id("APP"), DependsOn);

				// Related items of the source return its target, under the relationship's name.
				// The source has no parents, and the target's one parent is the source.
				var child = Assert.Single(ServiceMapService.GetRelatedItemsSimple(Id("APP"), session));
				Assert.Equal((Id("HOST"), "Depends on"), (child.ObjectID, child.LinkName));
				Assert.Empty(ServiceMapService.GetParentItemsSimple(Id("APP"), session));
				Assert.Equal(Id("APP"), Assert.Single(ServiceMapService.GetParentItemsSimple(Id("HOST"), session)).ObjectID);
				// An unknown relationship name makes the save throw.
				Assert.ThrowsAny<Exception>(() => ServiceMapService.SaveNamedRelationshipSimple(session, Id("APP"), Id("HOST"), "NoSuchName"));
			}
			finally
			{
				Delete(session, "CINamedRelLink", "SourceID", Id("APP"));
				Delete(session, "CI", "RecId", Id("APP"));
				Delete(session, "CI", "RecId", Id("HOST"));
			}
		}
	}
}
