using System;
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
			var first = DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Ops " + suffix, GroupName = "Operations", ItemsXML = "<parts/>" }, "Admin", session);
			DashboardController.UpdateDashboard(new DashboardDefinition { Name = "Costs " + suffix, GroupName = "Finance" }, "Admin", session);

			DashboardController.PersistUserSettings(first.Id, "{\"collapsed\":[\"p1\"]}", session);
			DashboardController.UpdateDashboardList("addfavorite", first.Id, session);

			var names = DashboardController.getDashboardList("Admin", session).DBListItem.Select(d => d.Name).ToList();
			Assert.Contains("Ops " + suffix, names);
			Assert.Contains("Costs " + suffix, names);
			var loaded = DashboardController.getDashboard(first.Id, true, true, false, session);
			Assert.Equal("<parts/>", loaded.ItemsXML);
			Assert.True(loaded.Favorite);
			Assert.Equal("{\"collapsed\":[\"p1\"]}", loaded.DashBrdPersonalization.Single().OptionData);
		}

		[Fact]
		public void ADashboardWithoutANameIsRefused()
		{
			var session = new SeedSession("Admin", "Admin");

			Assert.Throws<ArgumentException>(() => DashboardController.UpdateDashboard(new DashboardDefinition { Name = " " }, "Admin", session));
		}

		[Fact]
		public void AnUnknownListActionIsRefused()
		{
			var session = new SeedSession("Admin", "Admin");

			Assert.Throws<ArgumentException>(() => DashboardController.UpdateDashboardList("pin", "X", session));
		}
	}
}
