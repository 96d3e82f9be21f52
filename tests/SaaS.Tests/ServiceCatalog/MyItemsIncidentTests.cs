/*
 * Tests the self-service My Items path for incidents. MyItemsController.UpdateIncident runs with
 * User1's session, and the resulting FRS_MyItem rows are read directly or through GetRecent. Both
 * update tests rewrite the same seeded incident, Vpn, each with its own subject, and each looks
 * for its own subject instead of assuming a single item. The last test only checks that
 * IncidentData keeps DueDate and LastModDateTime as separate values.
 */
using System;
using System.Linq;
using DataLayer;
using HEAT.MyItems.Controllers;
using HEAT.MyItems.Models.Incident;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// My Items: the self-service user's update of an incident through MyItemsController, which returns the incident to
	/// Draft and lists it among the user's items.
	/// </summary>
	public class MyItemsIncidentTests
	{
		private const string Vpn = "F235FE5CEEBA04C80C3FEE09CF89C53C";
		private readonly CatalogSession _user = new CatalogSession("User1", "SelfService");

		[Fact]
		public void UpdatedIncidentIsDraftAndListedAmongTheUsersItems()
		{
			var data = new IncidentData
			{
				RecId = Vpn, Subject = "VPN drops every hour", Summary = "The VPN drops every hour since Monday.", Urgency = "High",
				IncidentNumber = 10002, Type = new IncidentType { RecId = "B4000000000000000000000000000001", Name = "Incident" },
			};

			// The factory supplies the ExecuteAction under which the update runs.
			var result = MyItemsController.UpdateIncident(_user, data, () => new ExecuteAction());

			// The serialized result becomes the failure message.
			Assert.True(result.OK(), Newtonsoft.Json.JsonConvert.SerializeObject(result));
			using (var query = new Query { Connection = new Connection(_user) })
			{
				query.AddFields("DisplayText", "Status", "Owner");
				query.AddTable("FRS_MyItem");
				// The item's second parent is the incident.
				query.AddWhere(r => r.tf["SecondParentLink_RecID"] == Vpn);
				var items = query.Select(r => r.tf["DisplayText"].FetchString() + "|" + r.tf["Status"].FetchString() + "|" + r.tf["Owner"].FetchString()).ToList();
				// Contains allows other items that earlier runs left for the same incident.
				Assert.Contains("VPN drops every hour|Draft|User1", items);
			}
		}

		[Fact]
		public void AnUpdatedIncidentsItemNamesTheIncidentsLayoutAndObject()
		{
			var data = new IncidentData
			{
				RecId = Vpn, Subject = "VPN drops at noon", Summary = "The VPN drops at noon.", Urgency = "High",
				IncidentNumber = 10002, Type = new IncidentType { RecId = "B4000000000000000000000000000001", Name = "Incident" },
			};
			Assert.True(MyItemsController.UpdateIncident(_user, data, () => new ExecuteAction()).OK());

			// the item's second parent is the incident (the My Items workspace's Incident entry)
			var item = MyItemsController.GetRecent(null, 50, "DisplayText", "asc", null, _user).First(i => i.DisplayText == "VPN drops at noon");

			Assert.Equal("Incident.Layout", item.SecondLayoutName);
			Assert.Equal("Incident#", item.SecondParentTableRef);
		}

		[Fact]
		public void AnIncidentsDueDateIsKeptApartFromItsLastModifiedTime()
		{
			var modified = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
			var due = new DateTime(2026, 3, 5, 17, 0, 0, DateTimeKind.Utc);

			// Two different times, set together, must each come back unchanged.
			var data = new IncidentData { LastModDateTime = modified, DueDate = due };

			Assert.Equal(due, data.DueDate);
			Assert.Equal(modified, data.LastModDateTime);
		}
	}
}
