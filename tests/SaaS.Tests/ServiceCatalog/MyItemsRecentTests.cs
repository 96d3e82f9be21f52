/*
 * Checks the recent items that MyItemsController.GetRecent returns for User1: their request flag,
 * layout, note count, delivery commitment and average delivery time. It also checks how a role's
 * My Items workspace configuration decides where a request's item is listed. Notes are added as
 * Journal rows linked to seeded requests. A cloned role gets its workspace JSON rewritten through
 * the writable metadata. The test that inserts an FRS_MyItem row deletes it in a finally block.
 */
using System;
using System.Linq;
using DataLayer;
using HEAT.MyItems.Controllers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// My Items: the self-service user's recent items through MyItemsController, joined to their requests, offerings and the
	/// offerings' delivery averages (16-catalog2.sql).
	/// </summary>
	public class MyItemsRecentTests
	{
		private readonly CatalogSession _user = new CatalogSession("User1", "SelfService");

		[Fact]
		public void RecentItemsCarryTheirRequestAndTheOfferingsAverageDelivery()
		{
			// Two notes are added on every run, so the laptop's NotesCount is at least 2 however
			// many runs came before.
			foreach (var body in new[] { "The laptop ships on Monday.", "A 14-inch model, please." })
			{
				// Each note is a Journal row whose parent is the seeded "New laptop" request.
				using (var note = new Insert("Journal") { Connection = new Connection(_user) })
				{
					note.SetValue("RecId", Guid.NewGuid().ToString("N").ToUpperInvariant());
					note.SetValue("Category", "Notes");
					note.SetValue("NotesBody", body);
					note.SetValue("ParentLink_RecID", "70469DE5946A4945176598BBF209179A");
					note.SetValue("ParentLink_Category", "ServiceReq");
					note.Execute();
				}
			}

			// Reads at most 10 items sorted by DisplayText ascending.
			var items = MyItemsController.GetRecent(null, 10, "DisplayText", "asc", null, _user);

			Assert.Equal(new[] { "Access to the sales share", "New laptop" }, items.Select(i => i.DisplayText).Take(2));
			var laptop = items.Single(i => i.DisplayText == "New laptop");
			Assert.True(laptop.IsServiceRequest);
			Assert.Equal("ServiceReq.Layout", laptop.LayoutName);
			// The seeded offering's delivery commitment is 5.
			Assert.Equal(5, laptop.DeliveryCommitment);
			Assert.True(laptop.NotesCount >= 2);
			// The count matches the number listed, so all of User1's recent items fit in the first
			// 10.
			Assert.Equal(items.Count, MyItemsController.GetRecentCount(null, _user));
			using (var average = new Query { Connection = new Connection(_user) })
			{
				// minutes from creation to close over the offering's closed requests (the seed's one took two days), shown in hours
				average.AddFields("Average");
				average.AddTable("ServiceReqDeliveryAvgView");
				average.AddWhere(r => r.tf["RecId"] == "5E000000000000000000000000000001");
				// The view holds minutes, and integer division gives hours. With only the seed's
				// two-day request, 2880 / 60 = 48.
				Assert.Equal(average.Select(r => r.tf["Average"].FetchInt()).Single() / 60, laptop.AverageDeliveryTime);
				Assert.True(laptop.AverageDeliveryTime > 0);
			}
		}

		[Fact]
		public void ARequestsItemIsListedUnderItsIncidentWhenTheWorkspaceHasNoRequestEntry()
		{
			// a role like the self-service one, whose My Items workspace shows requests only as children of incidents
			var admin = SaaS.Tests.Admin.AdminSession.Admin();
			// A random suffix gives each run a role of its own.
			string role = "IncidentItems" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var roles = typeof(SaaS.WebUI.AdminUI.Controllers.AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.AppDesignRoleController");
			// AppDesignRoleController is reached by reflection and created with its non-public
			// constructor allowed. CloneRole copies SelfService under the new name.
			roles.GetMethod("CloneRole").Invoke(Activator.CreateInstance(roles, true), new object[] { "SelfService", role, admin });
			var desktop = Meta.Writable.Get<MetaDataDefinition.Revisions.R1.RoleWindowOptions>(role, admin);
			// The workspace's only entry is Incident, which lists ServiceReq# as a child type.
			// Requests are therefore shown only under incidents.
			desktop.Workspaces.Single(w => w.workspaceType == "MyItemsSelfService").jsonConfig = "{\"myItemsConfig\":{\"Incident\":{\"TableRef\":\"Incident#\",\"Name\":\"Incident\",\"LayoutName\":\"Incident.Layout\",\"SupportedChildTypes\":[{\"TableRef\":\"ServiceReq#\",\"TableName\":\"ServiceReq\",\"LayoutName\":\"ServiceReq.Layout\"}]}}}";
			Meta.Writable.Update(desktop, admin);
			string recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			// The item's parent is a request and its second parent an incident, so it can appear
			// as the incident's child.
			using (var item = new Insert("FRS_MyItem") { Connection = new Connection(_user) })
			{
				item.SetValue("RecId", recId);
				item.SetValue("DisplayText", "Laptop for the VPN incident");
				item.SetValue("Owner", "User1");
				item.SetValue("ParentLink_Category", "ServiceReq");
				item.SetValue("ParentLink_RecID", "70469DE5946A4945176598BBF209179A");
				item.SetValue("SecondParentLink_Category", "Incident");
				item.SetValue("SecondParentLink_RecID", "F235FE5CEEBA04C80C3FEE09CF89C53C");
				item.Execute();
			}

			try
			{
				// A session in the cloned role reads the item through the changed workspace.
				var laptop = MyItemsController.GetRecent(null, 50, "DisplayText", "asc", null, new CatalogSession("User1", role)).Single(i => i.DisplayText == "Laptop for the VPN incident");

				Assert.True(laptop.IsServiceRequest);
				// Under this workspace the item has no ShouldShowNotes value.
				Assert.Null(laptop.ShouldShowNotes);
				Assert.Equal("ServiceReq.Layout", laptop.LayoutName);
			}
			finally
			{
				using (var delete = new Delete("FRS_MyItem") { Connection = new Connection(_user) })
				{
					delete.AddWhere(r => r.tf["RecId"] == recId);
					delete.Execute();
				}
			}
		}

		[Fact]
		public void ANoteTheUserAddsToItsRequestIsCountedOnTheItem()
		{
			// The count is read before the note is added, so the check does not depend on notes
			// left by earlier runs.
			var before = MyItemsController.GetRecent(null, 10, "DisplayText", "asc", null, _user).Single(i => i.DisplayText == "Access to the sales share").NotesCount;

			// The note is attached to the seeded "Access to the sales share" request, identified
			// by its ServiceReq# record id.
			var result = HEAT.SelfService.Controllers.NotesController.InsertNote("27A8D39B5B9401AFC0FC7A9A87B5254E", "ServiceReq#", "Read access is enough.", _user, () => new ExecuteAction());

			Assert.True(result.OK());
			// The save reports one new object, the note.
			Assert.True(result.saved && result.newObjectIds?.Count == 1);
			// The item's note count grows by exactly that one note.
			Assert.Equal(before + 1, MyItemsController.GetRecent(null, 10, "DisplayText", "asc", null, _user).Single(i => i.DisplayText == "Access to the sales share").NotesCount);
		}
	}
}
