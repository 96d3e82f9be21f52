/*
 * Checks configuration-management reads on rows the tests write straight into the tables. These
 * are baseline snapshots for variance and comparison, CINamedRelLink rows for the CI map, and
 * budget items built from cost items. Seeded CIs are addressed by fixed record ids, while baseline
 * and budget plan ids come from Id with a per-instance run suffix. Each test deletes its own rows
 * in a finally block. The tree test calls the CIMap service class inside a temporary System.Web
 * request that carries the admin session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceHelpers.ConfigurationManagement;
using SaaS.Tests.Admin;
using SaaS.WebUI.ConfigurationManagement;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.src.CostItem.model;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>Baselines and variance of CIs, the CI map tree and budget plans with their items.</summary>
	public class ConfigurationBaselineTests
	{
		/// <summary>
		/// Record ids of seeded CIs, used as they are; the map test expects the MailServer id to
		/// show as a Computer named "SRV-MAIL".
		/// </summary>
		private const string Pc = "5838EDF3565465D2ADDC6484CFEEC458";
		private const string MailServer = "8486F85660BC26FD26E1F6DDC07BDF70";
		private const string EmailService = "0205823FE2628ACCFB9B283CDA6B132F";
		private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

		/// <summary>
		/// "B1" plus an eight-character run is 10 characters, which are filled with 22 zeros to
		/// reach 32.
		/// </summary>
		private string Id(string name) => (name + _run).PadRight(32, '0');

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
				delete.AddWhere(r => r.tf[field] == value);
				delete.Execute();
			}
		}

		/// <summary>
		/// Writes one snapshot row, always under CI#Computer: the baseline id, the object, the
		/// field name and its value.
		/// </summary>
		private void Snapshot(ISessionContext session, string baseline, string objectId, string field, string value) =>
			Insert(session, "FRS_BaseLine_CI", ("BaselineLink_RecID", Id(baseline)), ("ObjectId", objectId), ("ObjectRef", "CI#Computer"), ("FieldName", field), ("FieldValue", value));

		[Fact]
		public void TheVarianceOfABaselineIsItsFieldsThatDifferFromTheCIsNowAndFromAnotherBaseline()
		{
			var session = AdminSession.Admin();
			try
			{
				// Only B1 gets a Frs_Baseline header, with BaselineID 7; B2 exists only as
				// snapshot rows, which the comparison is expected to need.
				Insert(session, "Frs_Baseline", ("RecId", Id("B1")), ("BaselineID", 7), ("Name", "before"), ("ParentLink_RecID", Pc), ("ParentLink_Category", "CI"));
				Snapshot(session, "B1", Pc, "Name", "PC-0001");
				Snapshot(session, "B1", MailServer, "Description", "Old mail server");
				Snapshot(session, "B2", Pc, "Name", "PC-0002");
				Snapshot(session, "B2", MailServer, "Description", "Old mail server");

				// B1 has two snapshot rows; the header's BaselineID comes back in column 4 as the
				// text "7.0000".
				var info = CMController.GetBaselineInfo(Id("B1"), Pc, "CI#Computer", session);
				Assert.Equal(2, info.Data.Length);
				Assert.Equal("7.0000", ((string[])info.Data[0])[4]);

				// Only the mail server's Description differs from the live CI: "Old mail server"
				// was captured, and the seeded value is "Mail server". A single row also means the
				// PC's current Name matches the captured "PC-0001".
				var variance = CMHelper.GetVariance(Id("B1"), Pc, "CI#Computer", session);
				var row = (string[])Assert.Single(variance.Data);
				Assert.Equal(new[] { MailServer, "Description", "Old mail server", "Mail server" }, row.Skip(1));

				// B1 against B2: the mail server rows are equal, so only the PC's Name differs.
				var comparison = CMController.GetBaselineComparison(Id("B1"), Id("B2"), Pc, "CI#Computer", session);
				Assert.Equal(new[] { Pc, "Name", "PC-0001", "PC-0002" }, ((string[])Assert.Single(comparison.Data)).Skip(1));

				// A baseline id with no snapshot rows gives result Code 1.
				Assert.Equal(1, CMHelper.GetVariance(Id("none"), Pc, "CI#Computer", session).Code);
			}
			finally
			{
				Delete(session, "FRS_BaseLine_CI", "BaselineLink_RecID", Id("B1"));
				Delete(session, "FRS_BaseLine_CI", "BaselineLink_RecID", Id("B2"));
				Delete(session, "Frs_Baseline", "RecId", Id("B1"));
			}
		}

		[Fact]
		public void TheCIMapTreeFindsTheCIsLinkedToACI()
		{
			var session = AdminSession.Admin();
			try
			{
				// A link from the email service to the mail server. Related items of the source
				// return the target, whose first two additional fields are its type and name.
				Insert(session, "CINamedRelLink", ("SourceID", EmailService), ("TargetID", MailServer), ("DataID", "45000000000000000000000000000001"));

				var children = ServiceMapService.GetRelatedItemsSimple(EmailService, session);

				var child = Assert.Single(children);
				Assert.Equal(MailServer, child.ObjectID);
				Assert.Equal(new object[] { "Computer", "SRV-MAIL" }, child.AdditionalFields.Take(2));
			}
			finally
			{
				Delete(session, "CINamedRelLink", "SourceID", EmailService);
			}
		}

		[Fact]
		public void TheCIMapTreeStopsAtACIThatLinksBackToItsAncestor()
		{
			var session = AdminSession.Admin();
			try
			{
				// Two links forming a cycle: from the email service to the mail server and back.
				Insert(session, "CINamedRelLink", ("SourceID", EmailService), ("TargetID", MailServer), ("DataID", "45000000000000000000000000000001"));
				Insert(session, "CINamedRelLink", ("SourceID", MailServer), ("TargetID", EmailService), ("DataID", "45000000000000000000000000000001"));
				// the commands read their settings before the System.Web request hides App.config
				global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
				// CIMap.asmx GetCITree of the signed-in Admin, at the default depth
				var context = SystemWebContext.Create("http://localhost/CIMap/CIMap.asmx/GetCITree", "", System.IO.TextWriter.Null);
				// The token, role and session are stored in the request items under the keys that
				// ContextConst names.
				context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
				context.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
				context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
				// Installed as the current request only for the call and cleared in the inner
				// finally, so later code on this thread sees no request.
				System.Web.HttpContext.Current = context;
				List<SaaS.WebUI.ServiceAPI.TreeNode> tree;
				try { tree = new SaaS.WebUI.CIMap.CIEditor().GetCITree(EmailService, 0, "down"); }
				finally { System.Web.HttpContext.Current = null; }

				// The tree starts at the email service's child, the mail server. Under it the
				// email service appears again with null children, so the walk stops at the node
				// already on its path.
				var mailServer = Assert.Single(tree);
				var emailService = Assert.Single(mailServer.children);

				Assert.Equal(EmailService, emailService.ci_attributes.objectId);
				Assert.Null(emailService.children);
			}
			finally
			{
				Delete(session, "CINamedRelLink", "SourceID", EmailService);
				Delete(session, "CINamedRelLink", "SourceID", MailServer);
			}
		}

		[Fact]
		public void ABudgetPlanGetsBudgetItemsFromCostItemsAndSumsThem()
		{
			var session = AdminSession.Admin();
			string plan = Id("P");
			try
			{
				Insert(session, "Frs_ITFM_BudgetPlan", ("RecId", plan), ("Name", "Budget " + _run));
				// Two Laptop items and one Licence item; when read back, items are summed per
				// name: 1200 + 800 = 2000 and 1 + 2 = 3 units for Laptop.
				ItfmCostController.CreateBudgetItemFromCostItem(plan, new ItfmBudgetCostItem { DisplayText = "Laptop", Value = 1200m, TotalUnits = 1m }, null, session);
				ItfmCostController.CreateBudgetItemFromCostItem(plan, new ItfmBudgetCostItem { DisplayText = "Laptop", Value = 800m, TotalUnits = 2m }, null, session);
				ItfmCostController.CreateBudgetItemFromCostItem(plan, new ItfmBudgetCostItem { DisplayText = "Licence", Value = 300m, TotalUnits = 3m }, null, session);

				// Reads Frs_ITFM_BudgetItem rows named by Name and sums Amount and Units. The rows
				// are filtered by ParentLink_RecID, which the dictionary sets to the plan.
				var def = new BudgetItemCostDef { TableRef = "Frs_ITFM_BudgetItem#", NameField = "Name", CostAggregateBy = "Amount", UnitsAggregateBy = "Units", FilterField = "ParentLink_RecID" };
				var items = ItfmCostController.GetBudgetCostItems(def, null, new Dictionary<string, object> { { "ParentLink_RecID", plan } }, session);

				Assert.Equal(new[] { "Laptop:2000:3", "Licence:300:3" }, items.Select(i => i.DisplayText + ":" + i.Value.ToString("0") + ":" + i.TotalUnits.ToString("0")));
				// An empty plan id is rejected with ArgumentException.
				Assert.Throws<ArgumentException>(() => ItfmCostController.CreateBudgetItemFromCostItem("", new ItfmBudgetCostItem { DisplayText = "X" }, null, session));
			}
			finally
			{
				Delete(session, "Frs_ITFM_BudgetItem", "ParentLink_RecID", plan);
				Delete(session, "Frs_ITFM_BudgetPlan", "RecId", plan);
			}
		}
	}
}
