using System;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Dashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class DashboardPartTests
	{
		[Fact]
		public void ASavedChartComesBackAndASecondPartOfTheSameNameIsRefused()
		{
			var session = new SeedSession("Admin", "Admin");
			string title = "Incidents by status " + Guid.NewGuid().ToString("N").Substring(0, 8);

			string id = DashboardPartController.SaveChart(title, "{\"type\":\"pie\"}", "{\"groupBy\":\"Status\"}", "Incident#", session);

			Assert.Equal(new[] { title, "{\"type\":\"pie\"}", "{\"groupBy\":\"Status\"}", "Incident#" }, DashboardPartController.LoadChart(id, session).ToArray());
			Assert.Throws<SaaS.WebUI.Exceptions.UserInterfaceException>(() => DashboardPartController.savePivotGridData(title, "{}", "Change#", session));
		}
	}
}
