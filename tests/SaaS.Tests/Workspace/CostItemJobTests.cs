using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.Tests.Records;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Workspace
{
	/// <summary>A record's cost items (W6, Workspace.asmx / CostController.asmx on Bradalin_data_cost_items#, 68-costitems.sql)
	/// and a Gantt task's percent complete saved as a number (60-gantt.sql).</summary>
	public class CostItemJobTests
	{
		[Fact]
		public void AddedCostItemsAreListedTotalledAndKeptInTheCostHistory()
		{
			var session = RecordSession.Admin();
			string record = Guid.NewGuid().ToString("N").ToUpperInvariant();
			string licences = CostController.AddCostItem(record, "CI#", session);
			string disk = CostController.AddCostItem(record, "CI#", session);
			CostController.UpdateCostItem(licences, "Name", "Licences", session);
			CostController.UpdateCostItem(licences, "Cost", "120.50", session);
			CostController.UpdateCostItem(disk, "Name", "Disk", session);
			CostController.UpdateCostItem(disk, "Cost", "eighty", session);

			var items = CostController.GetCostItems(record, session);
			Assert.Equal(new[] { "Disk:eighty", "Licences:120.50" }, items.Select(i => i[1] + ":" + i[2]).OrderBy(s => s));
			// a cost that is no number counts nothing towards the record's total
			Assert.Equal("*120.50", CostController.GetRollUpGridRows(record, "CI#", "CINamedRelParent", "CINamedRelChild", session)[0][5]);

			CostController.UpdateCostItem(disk, "Cost", "80", session);
			// CostService.RunCostHistory: every CI with cost items
			CostController.CreateCostLineItems("CI#", null, "CINamedRelChild", session);
			var history = CostController.GetCostHistoryItems("CI#", record, session);
			Assert.Equal(new[] { "Disk:80.0000:Direct", "Licences:120.5000:Direct" }, history.Select(h => h[1] + ":" + h[2] + ":" + h[4]).OrderBy(s => s));
		}

		[Fact]
		public void AGanttTasksPercentCompleteIsSavedAsANumber()
		{
			var session = RecordSession.Admin();
			var data = new SerializableDictionary<string, SaveDataItem>
			{
				["(new1)"] = new SaveDataItem
				{
					op = "insert", objectId = "(new1)", objectType = "MilestoneTask#",
					values = new SerializableDictionary<string, object> { ["Subject"] = "Check the backups", ["PercentComplete"] = "62.5" }
				}
			};
			SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());
			Assert.True(response.status == "OK", response.errors?.GetMessageText());

			string recId = response.newObjectIds["(new1)"];
			using (var connection = RecordSession.Open(session))
			{
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("MilestoneTask");
					query.AddField("PercentComplete");
					query.AddWhere(r => r.tf["RecId"] == recId);
					Assert.Equal(62.5m, query.Select(r => r.tf["PercentComplete"].FetchDecimal()).Single());
				}
				using (var delete = new Delete("MilestoneTask") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == recId);
					delete.Execute();
				}
			}
		}
	}
}
