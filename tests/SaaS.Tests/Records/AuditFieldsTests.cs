/*
 * Runs the record save path end to end: each test builds a one-item or two-item batch of
 * SaveDataItem entries, sends it to SaveBatch.SaveDataExecuteAction (mostly through the private
 * Save helper), then reads the stored row back with a Query, either through Row or inline. The
 * audit columns CreatedBy, CreatedDateTime, LastModBy and LastModDateTime are compared between the
 * insert and a later update, showing that the creation values stay put while the modification
 * values move forward. Original values sent with an update are checked against the stored row, and
 * a mismatch is a data conflict. The auditing test switches auditing on in the Change definition
 * and reads the audit grid, then switches it off before asserting, so Change is left as the other
 * tests expect it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Shared;
using Xunit;

namespace SaaS.Tests.Records
{
	public class AuditFieldsTests
	{
		[Fact]
		public void ANewIncidentGetsItsCreatedAndModifiedFieldsAndAnUpdateMovesTheModifiedOnes()
		{
			var session = RecordSession.Admin();

			// what the new-record form loads (FormService.GetFormDefaultData) and then saves
			var values = ObjectSave.GetDefaultValues(session, "Incident#", "(new1)", new string[0]).Objects["(new1)"].Values;
			// Before anything is saved, the defaults already fill CreatedBy from the session's
			// login and give CreatedDateTime a DateTime value.
			Assert.Equal("Admin", values["CreatedBy"]);
			Assert.IsType<DateTime>(values["CreatedDateTime"]);
			// A GUID in the Subject keeps this incident apart from rows left in the shared
			// database by other runs.
			var insert = new SerializableDictionary<string, object> { ["Subject"] = "Audit " + Guid.NewGuid().ToString("N") };
			// Every non-null default except Subject is copied into the insert, as the form would
			// send it; defaults that are null are left out.
			foreach (var v in values.Where(v => v.Value != null && v.Key != "Subject")) insert[v.Key] = v.Value;
			var inserted = Save(session, "insert", "(new1)", insert, null);
			Assert.True(inserted.status == "OK", inserted.errors?.GetMessageText());
			// newObjectIds maps the client placeholder "(new1)" to the RecId that the server gave
			// the new row.
			string recId = inserted.newObjectIds["(new1)"];
			// This snapshot is taken before any update, so it holds the insert's own
			// LastModDateTime for the comparisons at the end.
			var created = Row(session, recId);

			// a stale original value is a data conflict and saves nothing
			var stale = Save(session, "update", recId, new SerializableDictionary<string, object> { ["Subject"] = "x" },
				new SerializableDictionary<string, object> { ["Subject"] = "not the stored subject" });
			// The stored Subject differs from the original sent here, so the save is refused as a
			// data conflict.
			Assert.True(stale.errors.HasDataConflictError());

			// Symptom's original is sent as null, which is what the new row is expected to hold,
			// so this update passes the original-value check.
			var edited = Save(session, "update", recId, new SerializableDictionary<string, object> { ["Symptom"] = "edited" }, new SerializableDictionary<string, object> { ["Symptom"] = null });
			Assert.True(edited.status == "OK", edited.errors?.GetMessageText());
			var updated = Row(session, recId);

			Assert.Equal("Admin", created.CreatedBy);
			Assert.Equal("Admin", updated.LastModBy);
			// Created must lie within five minutes of UtcNow, so the stored time is expected in
			// UTC. For example, Created at 10:00:00 with UtcNow at 10:00:03 gives 3 seconds and
			// passes, while a local time some hours off would fail.
			Assert.True(created.LastMod >= created.Created && DateTime.UtcNow - created.Created < TimeSpan.FromMinutes(5));
			// An update must not rewrite the creation time.
			Assert.Equal(created.Created, updated.Created);
			// The comparison is strict: the update has to write a new modification time, not keep
			// the insert's.
			Assert.True(updated.LastMod > created.LastMod);
		}

		[Fact]
		public void ATaskGetsTheDesignersSystemFieldRulesToo()
		{
			var session = RecordSession.Admin();
			// The defaults are read for the subtype "Task#Assignment", and the same CreatedBy
			// default applies to it as to Incident.
			var values = ObjectSave.GetDefaultValues(session, "Task#Assignment", "(new1)", new string[0]).Objects["(new1)"].Values;
			Assert.Equal("Admin", values["CreatedBy"]);
			var insert = new SerializableDictionary<string, object> { ["Subject"] = "Audit task" };
			foreach (var v in values.Where(v => v.Value != null && v.Key != "Subject")) insert[v.Key] = v.Value;
			var inserted = Save(session, "insert", "(new1)", insert, null, "Task#Assignment");
			Assert.True(inserted.status == "OK", inserted.errors?.GetMessageText());
			string recId = inserted.newObjectIds["(new1)"];
			// The row is read from table "Task", not from the object type "Task#Assignment" that
			// the save uses.
			var created = Row(session, recId, "Task");
			var edited = Save(session, "update", recId, new SerializableDictionary<string, object> { ["Subject"] = "Audit task edited" },
				new SerializableDictionary<string, object> { ["Subject"] = "Audit task" }, "Task#Assignment");
			Assert.True(edited.status == "OK", edited.errors?.GetMessageText());
			var updated = Row(session, recId, "Task");

			// Both audit user names are checked in one tuple comparison.
			Assert.Equal(("Admin", "Admin"), (created.CreatedBy, updated.LastModBy));
			Assert.Equal(created.Created, updated.Created);
			Assert.True(updated.LastMod > created.LastMod);
		}

		[Fact]
		public void AnUpdateSentWithoutOriginalValuesSavesItsValues()
		{
			var session = RecordSession.Admin();
			var inserted = Save(session, "insert", "(new1)", new SerializableDictionary<string, object> { ["Subject"] = "Without originals" }, null);
			Assert.True(inserted.status == "OK", inserted.errors?.GetMessageText());
			string recId = inserted.newObjectIds["(new1)"];

			// With no original values there is nothing to compare against, and the update still
			// writes Symptom.
			var edited = Save(session, "update", recId, new SerializableDictionary<string, object> { ["Symptom"] = "edited without originals" }, null);
			Assert.True(edited.status == "OK", edited.errors?.GetMessageText());
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("Symptom");
				query.AddWhere(r => r.tf["RecId"] == recId);
				Assert.Equal("edited without originals", query.Select(r => r.tf["Symptom"].GetString()).Single());
			}
		}

		[Fact]
		public void AProvisioningProfileListsItsPackagesAndOSSetsWithTheirParameters()
		{
			var session = RecordSession.Admin();
			// The profile RecId is a seeded row.
			var software = BradalinDsmSoftwareProfile.getAllDsmSoftwareAndParametersFromProfile("62000000000000000000000000000001", session);

			// the mistyped "SoftwarPackage" row of the profile is neither kind
			Assert.Equal(new[] { "PDF Reader:SoftwarePackage", "VPN Client:SoftwarePackage", "Windows 11 Base:OSSet" },
				software.Select(s => s.Name + ":" + s.BOName.Split('#')[1]).OrderBy(n => n).ToArray());
			// The OS set's parameters are joined as name=value with commas, so this profile's set
			// has exactly one parameter.
			Assert.Equal("Edition=Enterprise", string.Join(",", software.Single(s => s.Name == "Windows 11 Base").Parameters.Select(p => p.Name + "=" + p.ParamValue)));
			// An unknown profile id gives an empty list, not null and not an exception.
			Assert.Empty(BradalinDsmSoftwareProfile.getAllDsmSoftwareAndParametersFromProfile("62000000000000000000000000000099", session));
		}

		[Fact]
		public void AComputerProvisioningDetailOfAnIncidentMakesTheDSMTaskAndItsSoftwareData()
		{
			// The detail links a seeded software profile, a hardware profile and a configuration
			// item, so the save has software data to build from.
			var detail = new SerializableDictionary<string, object> { ["SWProfileLink_RecID"] = "62000000000000000000000000000001", ["HWProfile"] = "Laptop HW",
				["HWProfile_Valid"] = "62000000000000000000000000000021", ["CILink_RecID"] = "5838EDF3565465D2ADDC6484CFEEC458", ["CILink_Category"] = "CI.Computer", ["IgnoreMaintenanceTime"] = false };
			// The detail's masterObjectId "(new1)" is the placeholder of the incident in the same
			// batch, so the detail is tied to a record that is created in this same save.
			var data = new SerializableDictionary<string, SaveDataItem> {
				["(new1)"] = new SaveDataItem { op = "insert", objectId = "(new1)", objectType = "Incident#", values = new SerializableDictionary<string, object> { ["Subject"] = "Provisioning" } },
				["(new2)"] = new SaveDataItem { op = "insert", objectId = "(new2)", objectType = "IncidentDetail#ComputerProvisioning", masterObjectType = "Incident#", masterObjectId = "(new1)", values = detail } };
			var response = SaveBatch.SaveDataExecuteAction(RecordSession.Admin(), true, data, null, new ExecuteAction(), null, new List<PromptData>());
			Assert.True(response.status == "OK", response.errors?.GetMessageText());

			// Objects made by the server during the save come back under placeholder keys starting
			// "(newsrv", apart from the client's "(new1)" and "(new2)".
			var made = response.newObjectTypes.Where(t => t.Key.StartsWith("(newsrv")).ToList();
			// Single requires exactly one ComputerProvisioning task among the objects the server
			// made.
			var task = response.newObjectValues[made.Single(t => t.Value == "Task#ComputerProvisioning").Key];
			// Status, request type and parent link are joined with "|" so that one assertion
			// checks all three, with the parent being the incident's new RecId.
			Assert.Equal("Requested|Provision Computer|" + response.newObjectIds["(new1)"], task["DSMStatus"] + "|" + task["RequestType"] + "|" + task["ParentLink_RecID"]);
			// the profile's office set goes on the task, the set's editor package on the detail, each with its parameter
			var software = made.Where(t => t.Value == "BRADALIN_data_dsm_software#").Select(t => response.newObjectValues[t.Key]).ToDictionary(v => (string)v["Name"], v => v["ParentLink_RecID"]);
			// ToDictionary keys the software rows by Name and would throw on a repeated name. The
			// office set's row points at the task and the editor's row at the detail.
			Assert.Equal(new[] { task["RecId"], response.newObjectIds["(new2)"] }, new[] { software["Office Set"], software["Text Editor"] });
			// There are two parameter objects, one for each software row made.
			Assert.Equal(2, made.Count(t => t.Value == "FRS_data_dsm_inst_params#"));
		}

		[Fact]
		public void AuditingTurnedOnInTheDesignerKeepsWhoChangedWhatFromWhichValueAndTheAuditGridShowsIt()
		{
			var session = RecordSession.Admin();
			// as the designer does (BusinessObjectAPI.SaveBusinessObject): the change log and the audited fields of Change (no unique field,
			// so no index to add and no schema-change limit on its records)
			var table = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.TableMetaData>(
				SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.GetObjectDefinition(session, "Change#", new SaaS.WebUI.AdminUI.Controllers.DDLResult()).TableDef);
			// Auditing is switched on only if it is off, so a run that finds it already on leaves
			// the definition as it is.
			if (!table.AuditObjectChanges)
			{
				table.AuditObjectChanges = true;
				table.AuditedFieldsAndRelationships = new List<string> { "Subject", "Status" };
				var saved = SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(table), new Dictionary<string, string>(),
					new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);
				Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			}
			string subject = "Audited " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var inserted = Save(session, "insert", "(new1)", new SerializableDictionary<string, object> { ["Subject"] = subject, ["Status"] = "Logged" }, null, "Change#");
			string recId = inserted.newObjectIds["(new1)"];
			var edited = Save(session, "update", recId, new SerializableDictionary<string, object> { ["Subject"] = subject + " again" }, new SerializableDictionary<string, object> { ["Subject"] = subject }, "Change#");
			Assert.True(edited.status == "OK", edited.errors?.GetMessageText());

			// the record's audit history tab: the designer's grid over the audit table, kept to the record
			var request = SystemWebContext.Create("http://localhost/Handlers/GridDataHandler2.ashx", "", new System.IO.StringWriter());
			// The request carries the session in its Items, which is where
			// ContextConverter.Convert reads it to build the grid's session context.
			request.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			// DependentInfo ties the grid to this Change record, so only its audit rows come back;
			// a PageSize of 20 is more than the two rows expected.
			var grid = new SaaS.WebUI.Handlers.GridData2(new SaaS.WebUI.Handlers.GridParams { GridDefName = "AuditHistory_Change", PageSize = 20,
				DependentInfo = new DependentInfo { MasterObjectTableRef = "Change#", MasterObjectId = recId, RelationshipTag = "" } },
				new SaaS.WebUI.SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(request)));
			// Each row is turned into compact JSON text so the assertions can check substrings
			// without knowing the grid's column keys.
			var rows = Newtonsoft.Json.Linq.JObject.Parse(grid.GetRows())["rows"].Select(r => r.ToString(Newtonsoft.Json.Formatting.None)).ToList();

			// auditing off again, as the other tests find Change
			table = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.TableMetaData>(
				SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.GetObjectDefinition(session, "Change#", new SaaS.WebUI.AdminUI.Controllers.DDLResult()).TableDef);
			// Auditing is turned off in any case, including when it was already on before the
			// test.
			table.AuditObjectChanges = false;
			table.AuditedFieldsAndRelationships = new List<string>();
			SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(table), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);

			// Two rows are expected, one for the insert and one for the update.
			Assert.Equal(2, rows.Count);
			// The update row shows the old and new Subject in bold brackets. For example, with the
			// subject "Audited a1b2c3" the row holds "from <B>[Audited a1b2c3]</B> to <B>[Audited
			// a1b2c3 again]</B>".
			Assert.Contains(rows, r => r.Contains("Admin") && r.Contains("Update") && r.Contains("from <B>[" + subject + "]</B> to <B>[" + subject + " again]</B>"));
			// The insert row records that the audited Status field was set to Logged.
			Assert.Contains(rows, r => r.Contains("Insert") && r.Contains("[Status]</B> set up to <B>[Logged]</B>"));
		}

		/// <summary>
		/// Wraps one item in a batch keyed by its id: for an insert that id is a placeholder, for
		/// an update the RecId. The object type defaults to Incident#.
		/// </summary>
		private static SaveAndActionResponse Save(ISessionContext session, string op, string id, SerializableDictionary<string, object> values, SerializableDictionary<string, object> originalValues, string objectType = "Incident#")
		{
			var data = new SerializableDictionary<string, SaveDataItem> { [id] = new SaveDataItem { op = op, objectId = id, objectType = objectType, values = values, originalValues = originalValues } };
			var response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());
			return response;
		}

		/// <summary>
		/// Reads the four audit columns of the row with this RecId. Single throws unless exactly
		/// one row matches, and .Value throws if either date is null.
		/// </summary>
		private static (string CreatedBy, DateTime Created, string LastModBy, DateTime LastMod) Row(ISessionContext session, string recId, string table = "Incident")
		{
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(table);
				query.AddFields("CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime");
				query.AddWhere(r => r.tf["RecId"] == recId);
				return query.Select(r => (r.tf["CreatedBy"].GetString(), r.tf["CreatedDateTime"].FetchDateTime().Value, r.tf["LastModBy"].GetString(), r.tf["LastModDateTime"].FetchDateTime().Value)).Single();
			}
		}
	}
}
