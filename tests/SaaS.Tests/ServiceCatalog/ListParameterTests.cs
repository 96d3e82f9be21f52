/*
 * Tests a list parameter of an offering. It reads its validation list values by list id or by list
 * name, with search text, for admin and self-service sessions. It keeps the chosen items on a
 * request through ServiceRequestController's private updateList. It also reads parameter records
 * saved on a request back from the request and from its vendor order. updateList is reached by
 * reflection, so its exceptions arrive wrapped in TargetInvocationException. The last test deletes
 * the parameter records it saved in a finally block, matching them by sequence numbers of 10 and
 * above.
 */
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
	// a list parameter of an offering (the access offering's Hardware, validation list HardwarePriceItems in 24-catalog3.sql): its values
	// (api/rest/ServiceRequest/{key}/ValidationList) and the items a REST submit keeps for it (enhanced list data)
	public class ListParameterTests
	{
		private const string HardwareList = "6C7E2A1F0B3D4E5F8A9B0C1D2E3F4A51";
		private const string HardwareParameter = "9A000000000000000000000000000024";
		/// <summary>
		/// The admin seed session is shared by the tests that need no self-service user.
		/// </summary>
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		[Fact]
		public void TheListsValuesKeepItsOwnQueryAndTheSearchText()
		{
			// Empty search text by list id returns every value, up to 200.
			var all = SCValidationListController.QueryValidParameterValues(null, HardwareList, null, "", null, null, null, 200, null, _context);
			// The same list is found by its name with the search text "Old".
			var old = SCValidationListController.QueryValidParameterValues(null, null, "HardwarePriceItems", "Old", null, null, null, 200, null, _context);

			// Index 1 of each row holds the value, in the list's order.
			Assert.Equal(new[] { "Laptop14", "DeskPhone" }, all.Select(r => (string)r[1]));
			// Index 3 of the Laptop14 row holds the decimal 1200.
			Assert.Equal(1200m, all[0][3]);
			// "Old" matches the display text at index 2, not the value "DeskPhone", so the search
			// covers the display text.
			Assert.Equal("Old desk phone", Assert.Single(old)[2]);
			Assert.Equal("HardwarePriceItems", SCValidationListController.GetValidationDef(HardwareList, new Connection(_context)).Name);
		}

		[Fact]
		public void ASelfServiceUserReadsTheValuesOfAnOfferingsListParameter()
		{
			var user = new CatalogSession("User1", "SelfService");

			// "Lap" with a limit of 20 finds only the laptop for the self-service user.
			var laptops = SCValidationListController.QueryValidParameterValues(null, HardwareList, null, "Lap", null, null, null, 20, null, user);

			Assert.Equal("Laptop 14 inch", Assert.Single(laptops)[2]);
		}

		[Fact]
		public void TheRequestKeepsTheChosenItemsOfItsListParameter()
		{
			// updateList is private and static, so it is found with NonPublic and Static binding
			// flags and invoked with a null target.
			var updateList = typeof(ServiceRequestController).GetMethod("updateList", BindingFlags.NonPublic | BindingFlags.Static);
			var request = ODB.NewGuid();

			updateList.Invoke(null, new object[] { request, "", null, HardwareParameter, new List<string> { "DeskPhone" }, false, false, 0, _context });
			updateList.Invoke(null, new object[] { request, "", null, HardwareParameter, new List<string>(), true, false, 1, _context });
			// An unknown parameter id makes updateList throw ArgumentException, which Invoke
			// wraps.
			var unknown = Assert.Throws<TargetInvocationException>(() => updateList.Invoke(null, new object[] { request, "", null, ODB.NewGuid(), new List<string> { "X" }, false, false, 0, _context }));

			Assert.IsType<ArgumentException>(unknown.InnerException);
			using (var connection = new Connection(_context))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("ServiceReqParam");
				query.AddFields("ParameterName", "ParameterValue", "DisplayValue");
				query.AddWhere(r => r.tf["ParentLink_RecID"] == request);
				// Single checks that both calls left one ServiceReqParam row. Its value and
				// display text list DeskPhone then Laptop14 in the same order.
				var row = query.Select(r => new[] { r.tf["ParameterName"].GetString(), r.tf["ParameterValue"].GetString(), r.tf["DisplayValue"].GetString() }).Single();
				Assert.Equal(new[] { "Hardware", "DeskPhone,Laptop14", "Old desk phone,Laptop 14 inch" }, row);
			}
		}

		// a delivery address given as parameter records of REQ-38002 (38-integ.sql: none), saved as Save.asmx saves them (the rule
		// record of ServiceReqParam#, 99x-reqparams.sql): the request reads them and the lines of its vendor order take them
		[Fact]
		public void ParameterRecordsSavedOnARequestAreReadOnItAndByItsVendorOrder()
		{
			const string request = "38A0000000000000000000000000A002";
			// The keys are "(new0)" to "(new4)".
			var data = new SaaS.Shared.SerializableDictionary<string, SaveDataItem>();
			// The index is evaluated before the item is added, so data.Count inside the item is
			// still the old count. For example, the second field gets objectId "(new1)" and
			// SequenceNum 11. The five fields get SequenceNum 10 to 14.
			foreach (var p in new[] { "AddressLine1=3 Mill Lane", "AddressCity=Leeds", "State=WY", "AddressPostalCode=LS1 4AB", "AddressCountry=UK" })
				data["(new" + data.Count + ")"] = new SaveDataItem
				{
					op = "insert", objectId = "(new" + data.Count + ")", objectType = "ServiceReqParam#",
					values = new SaaS.Shared.SerializableDictionary<string, object> { ["ParentLink_RecID"] = request, ["ParentLink_Category"] = "ServiceReq",
						["ParameterName"] = p.Split('=')[0], ["ParameterValue"] = p.Split('=')[1], ["SequenceNum"] = 10 + data.Count }
				};
			try
			{
				var response = SaveBatch.SaveDataExecuteAction(_context, true, data, null, new ExecuteAction(), null, new List<PromptData>());
				// The save errors' message text becomes the failure message.
				Assert.True(response.status == "OK", response.errors?.GetMessageText());

				using (var connection = new Connection(_context))
					Assert.Contains("AddressCity=Leeds", HEAT.ServiceCatalog.Controllers.ServiceReqController.GetServiceRequest(request, connection, _context).lstParameters.Select(p => p.strName + "=" + p.strValue));
				var vendor = new SaaS.WebUI.RestAPI.Handlers.VendorIntegrationHandler { SessionContext = _context };
				// The purchase order details are looked up by the request's number, and the first
				// order line is checked.
				var line = vendor.GetVendorOrderDBModels(vendor.GetPODetails("REQ-38002")).First();
				// The line takes four of the five saved fields; the country is not checked here.
				Assert.Equal("3 Mill Lane|Leeds|WY|LS1 4AB", string.Join("|", line.AddressLine1, line.City, line.State, line.PostalCode));
			}
			finally
			{
				using (var connection = new Connection(_context))
				using (var delete = new Delete("ServiceReqParam") { Connection = connection })
				{
					// Only rows with a sequence number of 10 or above are deleted, which covers
					// the records this test added.
					delete.AddWhere(r => r.tf["ParentLink_RecID"] == request && r.tf["SequenceNum"] >= 10);
					delete.Execute();
				}
			}
		}
	}
}
