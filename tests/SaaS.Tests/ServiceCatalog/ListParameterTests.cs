using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer;
using HEAT.ValidationList.Controllers;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.RestAPI.Controllers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	// C2/RA8: a list parameter of an offering (the access offering's Hardware, validation list HardwarePriceItems in 24-catalog3.sql): its values
	// (api/rest/ServiceRequest/{key}/ValidationList) and the items a REST submit keeps for it (enhanced list data)
	public class ListParameterTests
	{
		private const string HardwareList = "6C7E2A1F0B3D4E5F8A9B0C1D2E3F4A51";
		private const string HardwareParameter = "9A000000000000000000000000000024";
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		[Fact]
		public void TheListsValuesKeepItsOwnQueryAndTheSearchText()
		{
			var all = SCValidationListController.QueryValidParameterValues(null, HardwareList, null, "", null, null, null, 200, null, _context);
			var old = SCValidationListController.QueryValidParameterValues(null, null, "HardwarePriceItems", "Old", null, null, null, 200, null, _context);

			Assert.Equal(new[] { "Laptop14", "DeskPhone" }, all.Select(r => (string)r[1]));
			Assert.Equal(1200m, all[0][3]);
			Assert.Equal("Old desk phone", Assert.Single(old)[2]);
			Assert.Equal("HardwarePriceItems", SCValidationListController.GetValidationDef(HardwareList, new Connection(_context)).Name);
		}

		[Fact]
		public void ASelfServiceUserReadsTheValuesOfAnOfferingsListParameter()
		{
			var user = new CatalogSession("User1", "SelfService");

			var laptops = SCValidationListController.QueryValidParameterValues(null, HardwareList, null, "Lap", null, null, null, 20, null, user);

			Assert.Equal("Laptop 14 inch", Assert.Single(laptops)[2]);
		}

		[Fact]
		public void TheRequestKeepsTheChosenItemsOfItsListParameter()
		{
			var updateList = typeof(ServiceRequestController).GetMethod("updateList", BindingFlags.NonPublic | BindingFlags.Static);
			var request = ODB.NewGuid();

			updateList.Invoke(null, new object[] { request, "", null, HardwareParameter, new List<string> { "DeskPhone" }, false, false, 0, _context });
			updateList.Invoke(null, new object[] { request, "", null, HardwareParameter, new List<string>(), true, false, 1, _context });
			var unknown = Assert.Throws<TargetInvocationException>(() => updateList.Invoke(null, new object[] { request, "", null, ODB.NewGuid(), new List<string> { "X" }, false, false, 0, _context }));

			Assert.IsType<ArgumentException>(unknown.InnerException);
			using (var connection = new Connection(_context))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("ServiceReqParam");
				query.AddFields("ParameterName", "ParameterValue", "DisplayValue");
				query.AddWhere(r => r.tf["ParentLink_RecID"] == request);
				var row = query.Select(r => new[] { r.tf["ParameterName"].GetString(), r.tf["ParameterValue"].GetString(), r.tf["DisplayValue"].GetString() }).Single();
				Assert.Equal(new[] { "Hardware", "DeskPhone,Laptop14", "Old desk phone,Laptop 14 inch" }, row);
			}
		}
	}
}
