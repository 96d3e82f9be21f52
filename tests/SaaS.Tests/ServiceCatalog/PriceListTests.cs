/*
 * Queries the default region's price list through the catalog PriceController with different
 * filters and checks which display names come back, in what order. The two boolean arguments at
 * the end differ between calls; with them swapped, the Hardware filter also lists an item that the
 * enabled lists leave out.
 */
using System.Collections.Generic;
using System.Linq;
using SaaS.Tests.DataLayer;
using Xunit;
using PriceController = HEAT.ServiceCatalog.Controllers.PriceController;

namespace SaaS.Tests.ServiceCatalog
{
	// the price list of the catalog (ServiceSubscription.asmx GetPriceListItems), of the default region
	public class PriceListTests
	{
		[Fact]
		public void TheDefaultRegionsEnabledItemsAreListedByTheirFilters()
		{
			var session = new SeedSession("Admin", "Admin");

			// With no filters, two items are expected, in this order, the first priced at 1200.
			var enabled = PriceController.GetPriceListItems(session, null, null, null, null, "", 10, false, true);
			var recurring = PriceController.GetPriceListItems(session, null, null, null, true, "", 10, false, true);
			var hardware = PriceController.GetPriceListItems(session, null, null, new[] { "Hardware" }, null, "", 10, true, false);

			Assert.Equal(new[] { "Laptop 14 inch", "Office suite licence" }, enabled.Select(p => p.strDisplayName));
			Assert.Equal(1200m, enabled[0].Price.Value);
			Assert.Equal(new[] { "Office suite licence" }, recurring.Select(p => p.strDisplayName));
			Assert.Equal(new[] { "Laptop 14 inch", "Old desk phone" }, hardware.Select(p => p.strDisplayName));
		}

		[Fact]
		public void OnlyTheItemsOfTheGivenCurrencyAreListed()
		{
			var session = new SeedSession("Admin", "Admin");

			// Only the currency list changes between these calls: USD yields both seeded items,
			// EUR none.
			Assert.Equal(2, PriceController.GetPriceListItems(session, null, new List<string> { "USD" }, null, null, "", 10, false, true).Count);
			Assert.Empty(PriceController.GetPriceListItems(session, null, new List<string> { "EUR" }, null, null, "", 10, false, true));
		}
	}
}
