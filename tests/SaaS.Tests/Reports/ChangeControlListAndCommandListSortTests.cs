/*
 * Covers two admin lists. The first is the set of objects under change control offered for
 * baseline definitions, rebuilt by BSLDefController after a table's IsInChangeControl flag is
 * switched. The second is the sort order of a saved search run from a command list.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.Admin;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Services;
using SaaS.WebUI.ConfigurationManagement;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class ChangeControlListAndCommandListSortTests
	{
		// what ConfigurationManagementService.GetObjectListInChangeControl answers
		private static string[] ChangeControlList(ISessionContext session)
		{
			// Loads the baseline metadata and rebuilds the change-control list before reading it,
			// so each call reflects the current table flags; entries read "DisplayName|TableRef".
			var controller = new BSLDefController();
			controller.LoadBSLMetaData(session);
			controller.UpdateChangeControlObjectList(session);
			return controller.GetBSLItemDefs().Select(i => i.DisplayName + "|" + i.TableRef).ToArray();
		}

		// what ApplicationSetup.asmx SetChangeControlForTable does
		private static void SetChangeControl(string tableRef, bool on, ISessionContext session)
		{
			// The flag is written to writable table metadata, and the finally block switches it
			// back off even if an assertion fails.
			var table = Meta.Writable.Get<TableMetaData>(tableRef, session);
			table.IsInChangeControl = on;
			Meta.Writable.Update(table, session);
		}

		[Fact]
		public void AnObjectPutUnderChangeControlIsListedForBaselinesAndLeavesTheListWhenTakenOut()
		{
			var session = AdminSession.Admin();
			try
			{
				SetChangeControl("CI#Service", true, session);
				Assert.Contains("Service|CI#Service", ChangeControlList(session));
				// The list ends with a "CI Components" heading that has an empty TableRef,
				// followed by its Memory component.
				Assert.Equal(new[] { "CI Components|", "Memory|FRS_CIComponent#Memory" }, ChangeControlList(session).SkipWhile(i => !i.StartsWith("CI Components")).ToArray());

				SetChangeControl("CI#Service", false, session);
				Assert.DoesNotContain("Service|CI#Service", ChangeControlList(session));
			}
			finally
			{
				SetChangeControl("CI#Service", false, session);
			}
		}

		[Fact]
		public void ASavedSearchInACommandListSortsDescendingWhenTheClientAsksDESC()
		{
			var session = AdminSession.Admin();
			// the seeded "All Incident Records" search, as CommandList.asmx RunSavedSearch gets the client's sort order
			string[] Subjects(string order) => CommandListController.RunSavedSearch(session, null, "eae1583a-9cd4-5a7a-e9d1-da5431067c2e",
				new List<string> { "Subject" }, "Subject", order, 0, 100).Select(i => (string)((JSObject)i.data)["Subject"]).ToArray();

			string[] ascending = Subjects("ASC");
			// At least two different subjects are needed, or reversing the list would show
			// nothing.
			Assert.True(ascending.Length > 1);
			Assert.NotEqual(ascending.First(), ascending.Last());
			// DESC must return exactly the ascending list in reverse.
			Assert.Equal(ascending.Reverse(), Subjects("DESC"));
		}
	}
}
