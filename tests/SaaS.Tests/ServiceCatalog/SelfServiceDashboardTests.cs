/*
 * Saves a system dashboard and one for the SelfService role, then checks that the self-service
 * user gets the role one, the admin gets the system one, and the saved name is trimmed. Both are
 * saved under version t1, which the reads ask for.
 */
using System.Linq;
using SaaS.WebUI.Dashboard.src;
using SaaS.WebUI.RestAPI.Model;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// Self-service portal setup: dashboards saved for the portal are shown by role, the system one to everyone else.
	/// </summary>
	public class SelfServiceDashboardTests
	{
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");
		private readonly CatalogSession _user = new CatalogSession("User1", "SelfService");

		[Fact]
		public void RoleDashboardIsShownToItsRoleAndTheSystemOneToOthers()
		{
			var system = SelfServiceDashboardController.UpdateSelfServiceDashboard(new SelfServiceDashboardRequestModel
				{ Name = "Portal home", UserType = "System", Version = "t1", Configuration = "{}" }, _admin);
			// UserType holds the roles as JSON; the spaces around the name are expected to be
			// trimmed on save, as the last assertion checks.
			var role = SelfServiceDashboardController.UpdateSelfServiceDashboard(new SelfServiceDashboardRequestModel
				{ Name = " Self-service home ", UserType = "{\"Role\":[\"SelfService\"]}", Version = "t1", Configuration = "{}" }, _admin);

			Assert.Equal(role, SelfServiceDashboardController.getSelfServiceDashboard(_user, "t1").Single().RecId);
			Assert.Equal(system, SelfServiceDashboardController.getSelfServiceDashboard(_admin, "t1").Single().RecId);
			Assert.Equal("Self-service home", SelfServiceDashboardController.getSelfServiceDashboardConfigRecId(_admin, role).Name);
		}
	}
}
