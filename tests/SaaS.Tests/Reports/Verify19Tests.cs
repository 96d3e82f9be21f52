using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.Admin;
using SaaS.WebUI.ConfigurationManagement;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class Verify19Tests
	{
		// what ConfigurationManagementService.GetObjectListInChangeControl answers
		private static string[] ChangeControlList(ISessionContext session)
		{
			var controller = new BSLDefController();
			controller.LoadBSLMetaData(session);
			controller.UpdateChangeControlObjectList(session);
			return controller.GetBSLItemDefs().Select(i => i.DisplayName + "|" + i.TableRef).ToArray();
		}

		// what ApplicationSetup.asmx SetChangeControlForTable does
		private static void SetChangeControl(string tableRef, bool on, ISessionContext session)
		{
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
				Assert.Equal(new[] { "CI Components|", "Memory|FRS_CIComponent#Memory" }, ChangeControlList(session).SkipWhile(i => !i.StartsWith("CI Components")).ToArray());

				SetChangeControl("CI#Service", false, session);
				Assert.DoesNotContain("Service|CI#Service", ChangeControlList(session));
			}
			finally
			{
				SetChangeControl("CI#Service", false, session);
			}
		}
	}
}
