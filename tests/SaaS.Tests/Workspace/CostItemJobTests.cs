/*
 * Exercises CostController's cost items, roll-up and cost history; ItfmCostController's
 * transactions, recurring subscriptions and cost summary; posting a Transaction; mapping a
 * TransactionRecord; and saving a Gantt task through SaveBatch. Record ids are new GUIDs in
 * upper-case 32-character form, so repeated runs do not collide. The price-item test inserts its
 * own CI and price item and removes them, along with the rows created for them, in a finally
 * block. The order of calls matters: items are added, then updated field by field, and only then
 * rolled up or turned into history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Financial;
using DataLayer.Mapping;
using SaaS.Shared;
using SaaS.Tests.Records;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Workspace
{
	/// <summary>A record's cost items (Workspace.asmx / CostController.asmx on Bradalin_data_cost_items#, 68-costitems.sql)
	/// and a Gantt task's percent complete saved as a number (60-gantt.sql).</summary>
	public class CostItemJobTests
	{
		/// <summary>
		/// Cost items are created empty against a record id and then given a name and cost one
		/// field at a time.
		/// </summary>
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
			// The cost is kept as the text "eighty"; it is not rejected.
			CostController.UpdateCostItem(disk, "Cost", "eighty", session);

			var items = CostController.GetCostItems(record, session);
			// Element 1 is the name and element 2 the cost; sorting the strings makes the check
			// independent of row order.
			Assert.Equal(new[] { "Disk:eighty", "Licences:120.50" }, items.Select(i => i[1] + ":" + i[2]).OrderBy(s => s));
			// a cost that is no number counts nothing towards the record's total
			Assert.Equal("*120.50", CostController.GetRollUpGridRows(record, "CI#", "CINamedRelParent", "CINamedRelChild", session)[0][5]);

			// The cost is made numeric before the history run, so both items land in the history.
			CostController.UpdateCostItem(disk, "Cost", "80", session);
			// CostService.RunCostHistory: every CI with cost items
			CostController.CreateCostLineItems("CI#", null, "CINamedRelChild", session);
			var history = CostController.GetCostHistoryItems("CI#", record, session);
			// History costs carry four decimals, for example 120.50 becomes 120.5000, and element
			// 4 is the cost type.
			Assert.Equal(new[] { "Disk:80.0000:Direct", "Licences:120.5000:Direct" }, history.Select(h => h[1] + ":" + h[2] + ":" + h[4]).OrderBy(s => s));
		}

		[Fact]
		public void TransactionsFromPriceItemsAreStoredAndSummedForTheirRecord()
		{
			// Workspace.asmx CreateTransactionFromPrice: a transaction numbered by TransactionIDCounter (03-metadata.sql), linked
			// to the record by its relationship to the cost items (68-costitems.sql) when the request names none
			var session = RecordSession.Admin();
			// Fresh ids for a computer CI and a price item, so the cleanup deletes only these
			// rows.
			string computer = Guid.NewGuid().ToString("N").ToUpperInvariant(), dock = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = new Connection(session))
			{
				using (var insert = new Insert("CI") { Connection = connection })
				{
					insert.SetValue("RecId", computer);
					insert.SetValue("Name", "LT-" + computer.Substring(0, 6));
					insert.SetValue("CIType", "Computer");
					insert.Execute();
				}
				using (var insert = new Insert("FRS_PriceItem") { Connection = connection })
				{
					insert.SetValue("RecId", dock);
					insert.SetValue("ItemName", "Dock " + dock.Substring(0, 6));
					insert.SetValue("ItemDisplayName", "Dock");
					// The summary totals cost, not price: 900 for the laptop plus 120.40 here
					// gives 1020.40.
					insert.SetValue("Cost", 120.40m);
					insert.SetValue("Cost_Currency", "USD");
					insert.SetValue("Price", 189.90m);
					insert.SetValue("Price_Currency", "USD");
					insert.SetValue("IsEnabled", true);
					insert.Execute();
				}
			}
			var record = new DependentInfo { MasterObjectId = computer, MasterObjectTableRef = "CI#Computer", RelationshipTag = "" };
			try
			{
				// the seeded laptop (24-catalog3.sql, cost 900) and my dock; the seeded desk phone is disabled
				ItfmCostController.CreateTransactionFromPrice(record, "7A1C3E5B9D2F4A6C8E0B1D3F5A7C9E01", session);
				ItfmCostController.CreateTransactionFromPrice(record, dock, session);
				// The disabled price item is refused with an exception, and no transaction is kept
				// for it.
				Assert.ThrowsAny<Exception>(() => ItfmCostController.CreateTransactionFromPrice(record, "7A1C3E5B9D2F4A6C8E0B1D3F5A7C9E03", session));
				// the seeded yearly office suite becomes the record's recurring subscription, not a cost item of the summary
				ItfmCostController.CreateTransactionFromPrice(record, "7A1C3E5B9D2F4A6C8E0B1D3F5A7C9E02", session);
				using (var connection = new Connection(session))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_ITFM_Recurring_Service_Subscription");
					query.AddFields("PriceItemDisplayName", "RecurrenceType", "Cost");
					query.AddWhere(r => r.tf["ParentLink_RecID"] == computer);
					Assert.Equal("Office suite licence:Yearly:60.00", query.Select(r => r.tf["PriceItemDisplayName"].GetString() + ":" + r.tf["RecurrenceType"].GetString() + ":"
						+ r.tf["Cost"].FetchDecimal().Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Single());
				}

				var summary = ItfmCostController.GetCostItemSummary(computer, "CI.Layout", new Dictionary<string, object>(), new Dictionary<string, object>(), false, session);
				// The heading is the sum of the cost items, 900 + 120.40 = 1020.40, without the
				// yearly subscription.
				Assert.Equal(1020.40m, summary.Single(i => i.IsHeading).Value);
				Assert.Equal(new[] { "Dock:120.40", "Laptop 14 inch:900.00" },
					summary.Where(i => !i.IsHeading && i.Value != 0).Select(i => i.DisplayText + ":" + i.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).OrderBy(x => x));
				// each of the three transactions (laptop, dock, office suite) takes the next value of its counter as its id
				using (var connection = new Connection(session))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_ITFM_Transaction");
					query.AddField("TransactionID");
					query.AddWhere(r => r.tf["ParentLink_RecID"] == computer);
					// Three distinct TransactionID values show that each transaction drew its own
					// counter value.
					Assert.Equal(3, query.Select(r => r.tf["TransactionID"].FetchDecimal()).Distinct().Count());
				}
			}
			finally
			{
				// Child rows (transactions and subscriptions) are deleted before the CI and the
				// price item they point to.
				using (var connection = new Connection(session))
					foreach (var (table, field, id) in new[] { ("Frs_ITFM_Transaction", "ParentLink_RecID", computer), ("Frs_ITFM_Recurring_Service_Subscription", "ParentLink_RecID", computer), ("CI", "RecId", computer), ("FRS_PriceItem", "RecId", dock) })
						using (var delete = new Delete(table) { Connection = connection })
						{
							delete.AddWhere(r => r.tf[field] == id);
							delete.Execute();
						}
			}
		}

		/// <summary>
		/// A transaction made from the session alone, with one cost item for a CI that has no row,
		/// still posts without errors.
		/// </summary>
		[Fact]
		public void ATransactionCreatedWithOnlyTheSessionPostsItsItems()
		{
			var transaction = Transaction.Create(RecordSession.Admin());
			transaction.AddItem(Guid.NewGuid().ToString("N").ToUpperInvariant(), "CI#Computer", "CostItem").DisplayText = "Dock";

			Assert.False(transaction.Post().HasErrors());
		}

		[Fact]
		public void AnIdMapLeavesALinkWithoutARecordIdEmpty()
		{
			var values = new Dictionary<string, object>();

			// A link with a null record id and an empty id map still writes the key; the indexer
			// below would throw if it were missing.
			new TransactionRecord { Parent = new LinkField(null, "CI#Computer") }.GetMappedValues(values, new Dictionary<string, string>());

			Assert.Null(values["ParentLink_RecID"]);
		}

		[Fact]
		public void AGanttTasksPercentCompleteIsSavedAsANumber()
		{
			var session = RecordSession.Admin();
			// "(new1)" is a placeholder id, and the percentage is sent as the string "62.5", as a
			// client form would send it.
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

			// The response maps each placeholder to the RecId the insert was given.
			string recId = response.newObjectIds["(new1)"];
			using (var connection = RecordSession.Open(session))
			{
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("MilestoneTask");
					query.AddField("PercentComplete");
					query.AddWhere(r => r.tf["RecId"] == recId);
					// The stored value reads back as the decimal 62.5, not as text.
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
