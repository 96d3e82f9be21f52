using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.RestAPI.Helpers;
using Xunit;

namespace SaaS.Tests.Search
{
	// M21 ticket classification (no HTTP action in TicketClassificationController): the services and categories that the
	// tickets hold, which classification may suggest
	public class TicketClassificationListTests
	{
		[Fact]
		public void TheTicketsServicesAndCategoriesComeOnceEachInOrder()
		{
			var context = new SeedSession("Admin", "Admin");
			using (var connection = new Connection(context))
			{
				foreach (var values in new[] { new[] { "Network", "Access" }, new[] { "Network", "" } })
				{
					var incident = new Insert("Incident") { Connection = connection };
					incident.SetValue("RecId", ODB.NewGuid());
					incident.SetValue("Service", values[0]);
					incident.SetValue("Category", values[1]);
					incident.Execute();
				}
			}
			var helper = new TicketClassificationHelper();

			var services = helper.getServiceList(context);
			var categories = helper.getCategoryList(context);

			using (var connection = new Connection(context))
			{
				var delete = new Delete("Incident") { Connection = connection };
				delete.AddWhere(r => r.tf["Service"] == "Network");
				delete.Execute();
			}
			Assert.Equal(new[] { "Desktop Support", "Network" }, services);
			Assert.Equal(new[] { "Access", "Hardware" }, categories);
		}
	}
}
