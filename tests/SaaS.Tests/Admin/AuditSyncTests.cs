/*
 * Runs a full audit cycle against the tenant database. Two objects are created and audited, and
 * one of them gets a record inserted and then updated. The schema sync then runs twice and the
 * metadata check once, and the record's audit history is read through the grid handler. SaveAudit
 * turns auditing on or off by reading a definition, changing its audit settings and saving it
 * back. Run starts a maintenance task and polls it to gather its log, and Save sends one record
 * change through the batch save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Maintenance;
using Xunit;

namespace SaaS.Tests.Admin
{
	// with auditing on: the schema sync finds the audit table (its columns, read back lower case; its guid columns, text in the
	// stand-in; its ascending index) as the metadata makes it, so it leaves the table and its history as they are
	public class AuditSyncTests
	{
		[Fact]
		public void AnAuditedObjectWithHistoryIsSynchronisedTwiceAndItsHistoryStillReads()
		{
			var session = AdminSession.Admin();
			// other shares the suffix: name.Substring(5) drops the five letters of 'Lease', so for
			// 'Lease1a2b3c' other is 'Loan1a2b3c'.
			string name = "Lease" + Guid.NewGuid().ToString("N").Substring(0, 6), other = "Loan" + name.Substring(5);
			// two audited objects: each audit table has its IndexAuditHistoryUpdatedRecId
			foreach (string table in new[] { other, name })
			{
				Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(table, session, "Name"), new Dictionary<string, string>(), DateTime.UtcNow).Ok);
				// Auditing is saved only after the object exists, since SaveAudit reads the
				// existing definition.
				var audited = SaveAudit(session, table, true);
				Assert.True(audited.Ok, string.Join("; ", audited.Errors));
			}
			// The insert uses the temporary id '(new1)'. The response maps that id to the saved
			// RecId in newObjectIds.
			var inserted = Save(session, "insert", "(new1)", name, new SerializableDictionary<string, object> { ["Name"] = "Copier lease", ["CreatedBy"] = "Admin", ["CreatedDateTime"] = DateTime.UtcNow }, null);
			Assert.True(inserted.status == "OK", inserted.errors?.GetMessageText());
			string recId = inserted.newObjectIds["(new1)"];
			// The update passes the old Name as originalValues. The history row later shows the
			// change from the old value to the new one.
			Assert.Equal("OK", Save(session, "update", recId, name, new SerializableDictionary<string, object> { ["Name"] = "Copier lease 2027" },
				new SerializableDictionary<string, object> { ["Name"] = "Copier lease" }).status);

			// the start's farm management (Global.Application_Start), as the sync test sets it
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// The sync runs twice. Both logs must report the database synced, so the second run
			// has to accept the audit table the first run left.
			var logs = new[] { Run(SystemMaintenance.SyncDBWithMetadata), Run(SystemMaintenance.SyncDBWithMetadata) };
			// the metadata check (CheckAppMetadata) reads the audit table's metadata, which has no encrypted fields
			string check = Run(SystemMaintenance.CheckAppMetadata);
			// The grid handler reads the session from the request's Items, so a request is built
			// and the session stored under the key it reads.
			var request = SystemWebContext.Create("http://localhost/Handlers/GridDataHandler2.ashx", "", new System.IO.StringWriter());
			request.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			// The grid is the object's audit history, with the inserted record as its master.
			var grid = new SaaS.WebUI.Handlers.GridData2(new SaaS.WebUI.Handlers.GridParams { GridDefName = "AuditHistory_" + name, PageSize = 20,
				DependentInfo = new DependentInfo { MasterObjectTableRef = name + "#", MasterObjectId = recId, RelationshipTag = "" } },
				new SaaS.WebUI.SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(request)));
			// Each row is re-serialised without indentation, so it can be searched as one string.
			var rows = Newtonsoft.Json.Linq.JObject.Parse(grid.GetRows())["rows"].Select(r => r.ToString(Newtonsoft.Json.Formatting.None)).ToList();
			// Auditing is switched off for both objects before the assertions run, so a failing
			// assertion doesn't leave it on; the results of these saves aren't checked.
			SaveAudit(session, name, false);
			SaveAudit(session, other, false);

			Assert.All(logs, log => Assert.Contains("DB synced with metadata", log));
			Assert.Contains("Check Audit_" + name + " business object.................................... OK", check);
			Assert.Equal(2, rows.Count);
			Assert.Contains(rows, r => r.Contains("Update") && r.Contains("from <B>[Copier lease]</B> to <B>[Copier lease 2027]</B>"));
		}

		/// <summary>
		/// Reads the current definition, so the save carries its own LastModified and isn't refused
		/// as a conflict. Turning auditing off also empties the audited field list.
		/// </summary>
		private static DDLResult SaveAudit(ISessionContext session, string name, bool on)
		{
			var table = JsonReadWrite.JsonObject.JsonToObject<TableMetaData>(BusinessObjectCtrl.GetObjectDefinition(session, name + "#", new DDLResult()).TableDef);
			table.AuditObjectChanges = on;
			table.AuditedFieldsAndRelationships = on ? new List<string> { "Name" } : new List<string>();
			return BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(table), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);
		}

		/// <summary>
		/// start takes the tenant id and returns a task id. Each poll's log and error message are
		/// appended to the result.
		/// </summary>
		private static string Run(Func<string, string> start)
		{
			var service = new MaintenanceService();
			string taskId = start("localhost");
			var watch = Stopwatch.StartNew();
			// The first status is read before the loop, so a task that has already finished still
			// contributes its log.
			var status = service.CheckProgress(taskId);
			string log = status.Log + status.ErrorMessage;
			// Polls every half second until the status leaves 'Running' or 280 seconds pass. A
			// task that never finishes yields its partial log instead of blocking the test.
			while (status.Status == "Running" && watch.Elapsed.TotalSeconds < 280)
			{
				Thread.Sleep(500);
				status = service.CheckProgress(taskId);
				log += status.Log + status.ErrorMessage;
			}
			return log;
		}

		/// <summary>
		/// Wraps one change in a batch keyed by the record id (the temporary id for an insert) and
		/// runs it with an empty ExecuteAction and prompt list.
		/// </summary>
		private static SaveAndActionResponse Save(ISessionContext session, string op, string id, string name, SerializableDictionary<string, object> values, SerializableDictionary<string, object> originalValues)
		{
			var data = new SerializableDictionary<string, SaveDataItem> { [id] = new SaveDataItem { op = op, objectId = id, objectType = name + "#", values = values, originalValues = originalValues } };
			return SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());
		}
	}
}
