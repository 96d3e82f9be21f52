using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using SaaS.WebUI.Handlers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// C1/C5: the catalog list a self-service user browses keeps to the offerings' access rows (Frs_ServiceCatalog_Access) for the user's
	/// org unit, and lists offerings published automatically (ApplicationSetup.ActivateRequestOfferingAndSubscribe); User1 is in Sales (04-business.sql).
	/// </summary>
	public class CatalogAccessTests
	{
		private const string Sales = "47442BF104501475B3AE4932844FD0BB", Hr = "A803C1CB37E6FDD1CDCD2C729F041ADE", User1 = "6079D45FF0700CEDB2729BB1B3CD26D9";
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		private string NewOfferingSubscribedBySales(string name)
		{
			var data = new ServiceReqTemplateData
			{
				strName = name + " " + Guid.NewGuid().ToString("N").Substring(0, 6),
				strStatus = ServicePublicationController.DesignStatus,
				lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Reason" } },
				lstCategories = { "CA000000000000000000000000000001" }
			};
			var id = ServicePublicationController.UpdatePublication(_admin, null, data, false, true, null, false, null, () => null, null, null,
				m => throw new Exception(m.ToString())).strRecId;
			var controller = typeof(GridData2).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupController");
			controller.GetMethod("ActivateRequestOfferingAndSubscribe").Invoke(null, new object[] { _admin, id, new List<string> { Sales } });
			return id;
		}

		private List<string> User1Catalog() =>
			ServiceReqTemplateController.GetSubscriptionsList("_All_", "", 0, _admin, null, User1).Select(t => t.strRecId).ToList();

		[Fact]
		public void OfferingsAreListedOnlyWhereTheirAccessRowsLetTheUsersOrgUnitView()
		{
			string hrOnly = NewOfferingSubscribedBySales("Monitor"), salesView = NewOfferingSubscribedBySales("Dock");
			Assert.Contains(hrOnly, User1Catalog());

			using (var transaction = new HEAT.SelfService.Models.scObjects.scObjectTransaction(_admin))
			{
				AccessController.InsertAccessItems(_admin, new List<AccessItem>
				{
					new AccessItem { ServiceReqTemplateLink = hrOnly, CanView = true, CanSubscribe = true, RelatedObjects = { { "OrganizationalUnit#.", Hr } } },
					new AccessItem { ServiceReqTemplateLink = salesView, CanView = true, RelatedObjects = { { "OrganizationalUnit#.", Sales } } }
				}, transaction, null, null);
				var response = new SaveAndActionResponse();
				transaction.Execute(response.errors, new ExecuteAction(), response);
				transaction.Commit();
			}

			var listed = User1Catalog();
			Assert.DoesNotContain(hrOnly, listed);
			Assert.Contains(salesView, listed);
		}
	}
}
