/*
 * Tests that copying, exporting or saving an offering as a new publication carries over its
 * categories, fulfilment plan, approval and price. They also check that a submitted request is
 * priced from the offering or from a list parameter's choice, and that the price list's categories
 * and items are read. Each test builds its data through the catalog controllers under an Admin
 * session, then reads the stored template or request back through a Connection to assert on it.
 * Copies get an ODB.NewGuid suffix in their names so repeated runs do not collide.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Offering;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// A copy of an offering (ServicePublication.asmx CopyTemplate, SaveAsPublication, TemplateExport.ashx) keeps its categories, fulfilment plan, approval and price;
	/// a list parameter's choice prices the request, and the price list's categories are those of FRS_PriceItem#.
	/// </summary>
	public class OfferingCopyAndPriceTests
	{
		/// <summary>
		/// Record id of the offering that the first test copies and exports.
		/// </summary>
		private const string NetworkAccess = "5E000000000000000000000000000003";
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void ACopyAndAnExportKeepTheCategoriesAndTheFulfilmentPlan()
		{
			var definition = new OfferingDefinition(NetworkAccess, _admin, null, null);
			// SaveCopy returns the new offering's record id, which is read back below as a
			// Publication template; the export that follows serializes the original definition,
			// not the copy.
			var copy = definition.SaveCopy(null, "Network Access copy " + ODB.NewGuid(), null, null, null, null, _admin, null);

			// The XML is written to memory and read back through GetOfferingDefinitionZipData, so
			// the check covers the round trip of export and import, not the serializer alone.
			var xml = new MemoryStream();
			using (var writer = XmlWriter.Create(xml))
				OfferingDefinitionSerializer.SerializeToXml(writer, definition.GetOfferingData(_admin, null));
			var imported = OfferingDefinition.GetOfferingDefinitionZipData(new MemoryStream(xml.ToArray()));

			using (var connection = new Connection(_admin))
			{
				var publication = ServiceReqTemplateController.GetRequestTemplate(copy, null, connection, HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateType.Publication, _admin, null);
				Assert.Equal("Workflow", publication.FulfillmentAction.FulfillmentPlanType);
				// The cast only succeeds when FulfillmentAction is the workflow plan class, so a
				// copy that lost its plan fails here before the id comparison.
				Assert.Equal("WF000000000000000000000000000001", ((HEAT.ServiceCatalog.Models.Fulfillment.FulfillmentWorkflowPlan)publication.FulfillmentAction).strWorkflowId);
			}
			// Assert.Single also requires that the import produced exactly one category, and on
			// the next line exactly one fulfilment plan.
			Assert.Equal("CA000000000000000000000000000004", Assert.Single(imported.Categories)["ServiceReqCategoryLink_RecID"]);
			Assert.Equal("Workflow", Assert.Single(imported.FulfillmentPlans)["FulfillmentPlanType"]);
		}

		// ServicePublication.asmx SaveAsPublication of New Laptop (approval, price 1200), the copy published as the designer publishes it
		[Fact]
		public void ARequestOnASavedAsCopyAsksForTheOriginalsApprovalAndPrice()
		{
			// Messages passed to the error callback become exceptions, so a failed save stops the
			// test with its message.
			var copy = ServicePublicationController.SaveAsPublication(_admin, null, "5E000000000000000000000000000001", "Laptop copy " + ODB.NewGuid(), null, () => null, null,
				m => throw new System.Exception(m.ToString()));
			using (var connection = new Connection(_admin))
			{
				var data = ServiceReqTemplateController.GetRequestTemplate(copy.strRecId, null, connection, HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateType.Publication, _admin, null);
				// The copy is read back and saved again as the designer publishes it; only then is
				// a request submitted, against the subscription tied to the copy's template id.
				ServicePublicationController.UpdatePublication(_admin, null, data, false, false, null, true, null, () => null, null, null, m => throw new System.Exception(m.ToString()));
				var result = ServiceReqController.SubmitRequestForUser(ServiceReqTemplateController.GetSubscriptionByTemplateId(copy.strRecId, _admin).strSubscriptionId, null,
					new Dictionary<string, object> { { "Justification", "intern" } }, null, null, "E_TEST_REQUESTER", null, null, null, null, false, false, connection, _admin, () => null, null, null, null);

				var request = ServiceReqController.GetServiceRequest(result.strRequestRecId, connection, _admin);
				// Both values come from the original: the request waits for approval because the
				// approval was copied, and its total is the original's price of 1200.
				Assert.Equal(ServiceReqController.StatusWaitingForApproval, request.strStatus);
				Assert.Equal(1200m, request.fTotalPrice);
			}
		}

		[Fact]
		public void AListParametersChoiceGivesTheRequestItsDisplayAndPrice()
		{
			using (var connection = new Connection(_admin))
			{
				// The Hardware parameter gets the list value Laptop14; the request's total and
				// that parameter's display text are both expected to come from this choice.
				var result = ServiceReqController.SubmitRequestForUser("5B000000000000000000000000000003", null,
					new Dictionary<string, object> { { "System", "share" }, { "Hardware", "Laptop14" } }, null, null, "E_TEST_REQUESTER", null, null, null, null, true, false,
					connection, _admin, () => null, null, null, null);

				var request = ServiceReqController.GetServiceRequest(result.strRequestRecId, connection, _admin);
				Assert.Equal(1200m, request.fTotalPrice);
				Assert.Equal("Laptop 14 inch", request.lstParameters.Single(p => p.strName == "Hardware").strDisplayValue);
			}
		}

		[Fact]
		public void ThePriceListsCategoriesAndAllItemsAreRead()
		{
			// Each category row is an array whose first element is the compared name; the expected
			// arrays also fix the order in which the seeded rows come back.
			Assert.Equal(new[] { "Hardware", "Software" }, global::DataLayer.Financial.PriceController.GetPriceCategories(_admin, false).Select(c => c[0]));
			Assert.Equal(new[] { "Laptop14", "OfficeSuite" }, global::DataLayer.Financial.PriceController.GetPriceListItems(_admin).Select(p => p.strName));
		}
	}
}
