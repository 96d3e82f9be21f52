/*
 * Exercises two catalog service clients. SoftwareCatalogServiceClient looks products and
 * manufacturers up by catalog id. QueuedActionServiceClient matches a hand-made Manufacturer
 * record to a catalog object. The match test inserts the record by RecId, runs the match, then
 * reads GscId and Manufacturer back from the same row.
 */
using System;
using System.Linq;
using DataLayer;
using DataLayer.Catalog;
using DataLayer.CatalogServiceBroker;
using SaaS.Tests.Records;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class SoftwareCatalogTests
	{
		[Fact]
		public void ProductsLookedUpByCatalogIdComeWithTheirManufacturers()
		{
			using (var broker = new SoftwareCatalogServiceClient())
			{
				// Passing the Manufacturer type brings the products' manufacturers back in
				// result.Manufacturers as well as the products.
				var result = broker.GetSoftwareProductsById(new[] { "GSC-PRD-0001", "GSC-PRD-0003" }, CatalogObject.Type.Manufacturer);
				Assert.True(result.IsSuccess);
				// Names are sorted before comparing, so the service's order does not matter.
				Assert.Equal(new[] { "Contoso Writer", "Fabrikam Draw" }, result.Products.Select(p => p.Name).OrderBy(n => n));
				Assert.Equal(new[] { "Contoso Software", "Fabrikam Labs" }, result.Manufacturers.Select(m => m.Manufacturer).OrderBy(n => n));
			}
		}

		[Fact]
		public void AnIdThatIsNotInTheCatalogFailsTheLookUp()
		{
			using (var broker = new SoftwareCatalogServiceClient())
			{
				var result = broker.GetManufacturerById("GSC-MFR-9999");
				// An unknown id does not throw. It gives IsSuccess false, an error naming the id
				// and an empty ResultSet.
				Assert.False(result.IsSuccess);
				Assert.Contains("GSC-MFR-9999", result.Error);
				Assert.Empty(result.ResultSet);
			}
		}

		[Fact]
		public void AHandMadeManufacturerIsMarkedWithTheGscIdOfTheCatalogObjectItMatches()
		{
			var session = RecordSession.Admin();
			string recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = RecordSession.Open(session))
			{
				var insert = new Insert("Manufacturer") { Connection = connection };
				insert.SetValue("RecId", recId);
				// The name is stored in lower case. The row read back carries both the GscId and
				// the catalog's own spelling, so the match also rewrites Manufacturer.
				insert.SetValue("Manufacturer", "contoso software");
				insert.Execute();
			}

			using (var broker = new QueuedActionServiceClient())
			{
				broker.FindMatchingCatalogObjectAndVerifyObjectGraph(CatalogObject.Type.Manufacturer, recId,
					new[] { new GscSearchCondition { FieldName = "Manufacturer", Condition = "=", FieldValue = "contoso software" } }, RecordSession.TenantId, "Admin", "Admin");
			}

			using (var connection = RecordSession.Open(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Manufacturer");
				query.AddFields("GscId", "Manufacturer");
				query.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
				var row = query.Select(r => r.tf["GscId"].GetString() + "|" + r.tf["Manufacturer"].GetString()).Single();
				Assert.Equal("GSC-MFR-0001|Contoso Software", row);
			}
		}
	}
}
