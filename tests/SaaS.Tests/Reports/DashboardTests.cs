/*
 * Exercises DashboardController end to end: saving and listing dashboards with a favorite and
 * per-user settings, saving a dashboard with parts of different kinds and then replacing one part,
 * restoring a deleted dashboard from an exported metadata package, role-based publishing scope and
 * listing, and refusing a blank name or an unknown list action. Names carry a random suffix so
 * that each run finds its own rows among those left by earlier runs. UpdateDashboard returns the
 * saved definition, and later calls use its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Dashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class DashboardTests
	{
		[Fact]
		public void SavedDashboardsAreListedAndTheUsersPersonalizationComesBackWithTheDashboard()
		{
			var session = new SeedSession("Admin", "Admin");
			string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
			// Only the first dashboard gets ItemsXML, a favorite and personalization, so listing
			// the second shows that listing does not depend on any of these.
			var first = DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Ops " + suffix, GroupName = "Operations", ItemsXML = "<parts/>" }, "Admin", session);
			DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Costs " + suffix, GroupName = "Finance" }, "Admin", session);

			// The settings and the favorite are stored against the Id returned by the first save.
			DashboardController.PersistUserSettings(first.Id, "{\"collapsed\":[\"p1\"]}", session);
			DashboardController.UpdateDashboardList("addfavorite", first.Id, session);

			var names = DashboardController.getDashboardList("Admin", session).DBListItem.Select(d => d.Name).ToList();
			Assert.Contains("Ops " + suffix, names);
			Assert.Contains("Costs " + suffix, names);
			// DashBrdPersonalization must hold exactly one entry, this user's settings, for Single
			// to pass.
			var loaded = DashboardController.getDashboard(first.Id, true, true, false, session);
			Assert.Equal("<parts/>", loaded.ItemsXML);
			Assert.True(loaded.Favorite);
			Assert.Equal("{\"collapsed\":[\"p1\"]}", loaded.DashBrdPersonalization.Single().OptionData);
		}

		[Fact]
		public void ADashboardSavedWithTwoPartsComesBackWithThem()
		{
			var session = new SeedSession("Admin", "Admin");
			string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
			// Three parts of different types are saved: a chart, an object grid and a pivot grid.
			// SaveChart and savePivotGridData return the new part's id, while SaveGridDbPart is
			// expected to fill grid.RecId, which the board refers to.
			string chart = DashboardPartController.SaveChart("Chart " + suffix, "<Dashboard/>", "[]", "Incident#", session);
			var grid = new ObjGridPart { Name = "Grid " + suffix, GridDef = "Incident.Grid", ObjectId = "Incident#", SearchId = "EAE1583A-9CD4-5A7A-E9D1-DA5431067C2E", Config = "{}" };
			DashboardPartController.SaveGridDbPart(grid, null, DashboardPartType.dashboardobjectgrid.ToString(), session);
			string pivot = DashboardPartController.savePivotGridData("Pivot " + suffix, "[]", "Incident#", session);

			// Items refer to parts only by RecId. The loaded board fills in the names and places
			// each part in its type's list: ChartDB, ObjQuery or OtherDB.
			var board = DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Board " + suffix, Items = new List<DashboardPart> { new DashboardPart { RecId = chart }, new DashboardPart { RecId = grid.RecId } } }, "Admin", session);
			var loaded = DashboardController.getDashboard(board.Id, false, true, false, session);
			Assert.Equal(new[] { "Chart " + suffix, "Grid " + suffix }, loaded.Items.Select(i => i.Name).ToArray());
			Assert.Equal(chart, loaded.ChartDB.Single().RecId);
			Assert.Equal("Incident.Grid", loaded.ObjQuery.Single().GridInfo.Single().GridName);

			// saved again with the pivot in place of the chart
			board.Items = new List<DashboardPart> { new DashboardPart { RecId = pivot }, new DashboardPart { RecId = grid.RecId } };
			DashboardController.UpdateDashboard(board, "Admin", session);
			loaded = DashboardController.getDashboard(board.Id, false, true, false, session);
			// Both asserted orders match the alphabetical order of the names, and this one does
			// not follow the order of board.Items, where the pivot comes first.
			Assert.Equal(new[] { "Grid " + suffix, "Pivot " + suffix }, loaded.Items.Select(i => i.Name).ToArray());
			// Replacing the chart must also remove it from ChartDB, not only add the pivot.
			Assert.Empty(loaded.ChartDB);
			Assert.Equal("Pivot " + suffix, loaded.OtherDB.Single().Title);
		}

		[Fact]
		public void ADashboardDeletedAfterItsSaveComesBackFromTheExportedPackage()
		{
			// the metadata package jobs: the save's change log entry in a package, exported, the dashboard deleted, the package imported
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			string name = "Desk " + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Done before UpdateDashboard, whose change log entry the test looks up next.
			global::DataLayer.ChangeLogger.SetTxIdInSessionContext(session);
			var board = DashboardController.UpdateDashboard(new DashboardDefinition { Name = name, ItemsXML = "<parts/>", RefreshOnSelect = true, AutoRefresh = 5 }, "Admin", session);
			string changeId;
			using (var connection = new global::DataLayer.Connection(session))
			using (var query = new global::DataLayer.Query { Connection = connection })
			{
				query.AddTable("Bradalin_ops_change_log");
				query.AddFields("RecId");
				// The change log names the entity as the dashboard name followed by its id in
				// parentheses. Single fails if the save wrote no entry or more than one.
				query.AddWhere(r => r.tf["EntityName"] == name + " (" + board.Id + ")");
				changeId = query.Select(r => r.tf["RecId"].GetValue().ToString()).Single();
			}
			// Creates an open incremental package with a fresh RecId in the session's application.
			// The change is then assigned to it by the package name.
			var package = new global::DataLayer.AdminPackage { RecId = global::DataLayer.ODB.NewGuid(session.ApplicationID()), Name = "Pkg " + name, IsOpen = true, Type = global::DataLayer.AdminPackage.TypeIncremental };
			SaaS.WebUI.MetadataServices.MetadataManager.InsertPackage(session, package, new List<global::DataLayer.PackageAspect>(), DateTime.UtcNow);
			new SaaS.WebUI.AdminUI.Controllers.ReleaseToolController().AssignTxSetsFromTxDetailToPackage(changeId, package.Name, session);
			// The export set names both the package's RecId and GetChangeLogPackage.
			var exported = SaaS.WebUI.MetadataServices.MetadataManager.GetPackageMetadata(session, new HashSet<string> { package.RecId, "GetChangeLogPackage" }, false);

			DashboardController.DeleteDashboard(board.Id, session);
			// The patch is applied twice with the same request and the same response object, the
			// second time with the extra true argument. Errors therefore collects anything either
			// pass reports, and it must be empty.
			var request = new SaaS.WebUI.MetadataServices.PatchRequest { Patch = exported, OpFlag = "validateNapply" };
			var response = new SaaS.WebUI.MetadataServices.PatchResponse();
			new SaaS.WebUI.MetadataServices.MetadataManager().ApplyPatch(request, session, "Admin", response);
			new SaaS.WebUI.MetadataServices.MetadataManager().ApplyPatch(request, session, "Admin", response, true);

			Assert.Empty(response.Errors);
			var loaded = DashboardController.getDashboard(board.Id, false, true, false, session);
			// The restored dashboard must keep the name, the items and both refresh settings given
			// at the save.
			Assert.Equal(new object[] { name, "<parts/>", true, 5 }, new object[] { loaded.Name, loaded.ItemsXML, loaded.RefreshOnSelect, loaded.AutoRefresh });
		}

		[Fact]
		public void TheAdminMayPublishADashboardToEveryRoleAndASelfServiceUserToNone()
		{
			// GetDashboardScope returns rows whose first element is a role name.
			var roles = DashboardController.GetDashboardScope("Publish.Dashboard", false, new SeedSession("Admin", "Admin")).Select(r => r[0]).ToList();

			Assert.Contains("Admin", roles);
			Assert.Contains("SelfService", roles);
			Assert.Empty(DashboardController.GetDashboardScope("Publish.Dashboard", false, new SeedSession("User1", "SelfService")));
		}

		[Fact]
		public void ADashboardPublishedToARoleIsListedToThatRoleOnly()
		{
			var admin = new SeedSession("Admin", "Admin");
			string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
			// RoleScope is a JSON array of role names, and the second dashboard has no scope.
			DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Managers " + suffix, RoleScope = "[\"ReportManager\",\"SelfService\"]" }, "Admin", admin);
			DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Everyone " + suffix }, "Admin", admin);
			Func<string, string, List<string>> listed = (user, role) => DashboardController.getDashboardList(user, new SeedSession(user, role)).DBListItem.Select(d => d.Name).Where(n => n.EndsWith(suffix)).ToList();

			// Admin is not in the RoleScope, so Admin is listed only the dashboard without a
			// scope. The lists are compared in listing order, which puts Everyone before Managers.
			Assert.Equal(new[] { "Everyone " + suffix }, listed("Admin", "Admin"));
			Assert.Equal(new[] { "Everyone " + suffix, "Managers " + suffix }, listed("RptMgr", "ReportManager"));
			Assert.Equal(new[] { "Everyone " + suffix, "Managers " + suffix }, listed("User1", "SelfService"));
		}

		[Fact]
		public void ADashboardWithoutANameIsRefused()
		{
			var session = new SeedSession("Admin", "Admin");

			// A name made only of whitespace counts as missing.
			Assert.Throws<ArgumentException>(() => DashboardController.UpdateDashboard(new DashboardDefinition { Name = " " }, "Admin", session));
		}

		[Fact]
		public void AnUnknownListActionIsRefused()
		{
			var session = new SeedSession("Admin", "Admin");

			// Only known actions such as addfavorite are accepted.
			Assert.Throws<ArgumentException>(() => DashboardController.UpdateDashboardList("pin", "X", session));
		}
	}
}
