using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using HEAT.ServiceCatalog.Models;
using SaaS.WebUI;
using SaaS.WebUI.RestAPI.Controllers;
using ServiceManager.ServiceCatalog.Helpers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// REST catalog for the portal (RA8): the user's offerings with their categories, top-level categories and favorites
	/// through ServiceRequestController, on the records of 05-catalog.sql and 16-catalog2.sql.
	/// </summary>
	public class RestCatalogTests
	{
		private readonly CatalogSession _user = new CatalogSession("User1", "SelfService");

		[Fact]
		public void OfferingsCarryTheirTopLevelCategoryAndTheUsersFavorite()
		{
			FavoritesHelper.RemoveCurrentUserFavorites(_user, "5E000000000000000000000000000002", FavoritesHelper.ServiceRequestFavoriteType);
			Assert.True(FavoritesHelper.AddCurrentUserFavorites(_user, "5E000000000000000000000000000002", FavoritesHelper.ServiceRequestFavoriteType));
			Assert.False(FavoritesHelper.AddCurrentUserFavorites(_user, "5E000000000000000000000000000002", FavoritesHelper.ServiceRequestFavoriteType));

			var controller = new ServiceRequestController { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };
			controller.Request.Properties[ContextConst.SessionContext] = _user;
			var result = controller.GetCategoryTemplate("6079D45FF0700CEDB2729BB1B3CD26D9", "_All_", "");

			var offerings = Assert.IsType<OkNegotiatedContentResult<List<ServiceReqTemplateListItemWithCategories>>>(result).Content;
			var laptop = offerings.Single(o => o.strName == "New Laptop");
			Assert.Equal(new[] { "Hardware", "CA000000000000000000000000000001" }, laptop.TopLevelCategories.Single());
			Assert.False(laptop.Favorite);
			Assert.True(offerings.Single(o => o.strName == "Software Installation").Favorite);
		}

		[Fact]
		public void AnOfferingWithoutCategoryIsLeftOutOfTheCategorisedList()
		{
			var name = "Cable " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
			HEAT.ServiceCatalog.Controllers.ServicePublicationController.UpdatePublication(new CatalogSession("Admin", "Admin"), null,
				new HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateData { strName = name, lstCategories = new List<string>() },
				false, true, null, true, null, () => null, null, null, m => throw new System.Exception(m.ToString()));

			var controller = new ServiceRequestController { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };
			controller.Request.Properties[ContextConst.SessionContext] = _user;
			var offerings = Assert.IsType<OkNegotiatedContentResult<List<ServiceReqTemplateListItemWithCategories>>>(controller.GetCategoryTemplate("6079D45FF0700CEDB2729BB1B3CD26D9", "_All_", "")).Content;

			Assert.DoesNotContain(offerings, o => o.strName == name);
			Assert.Contains(offerings, o => o.strName == "New Laptop");
		}

		[Fact]
		public void AFileUploadedForANewRequestIsFoundByItsTokenOnSubmit()
		{
			var controller = new ServiceRequestController();
			var token = System.Guid.NewGuid().ToString("N");
			Assert.True(controller.StoreAttachment(token, new ServiceRequestController.AttachmentMemory()));
			Assert.True(controller.ValidateAttachment(token));
			controller.DeleteAttachment(token);
			Assert.False(controller.ValidateAttachment(token));
		}
	}
}
