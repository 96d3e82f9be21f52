/*
 * Calls the portal's REST ServiceRequestController and its helpers as a self-service user and
 * checks offerings by category, favorites, paging of favorites, upload tokens, date offsets of
 * submitted parameters, and which tenant a cached request answer is given to. Controllers are
 * built by hand with a request and configuration, and the session is put in the request properties
 * under ContextConst.SessionContext for the controller to read. Tests that create records clean
 * them up in finally blocks, retiring offerings or removing drafts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using DataLayer;
using HEAT.ServiceCatalog.Models;
using SaaS.WebUI;
using SaaS.WebUI.RestAPI.Controllers;
using SaaS.WebUI.RestAPI.Helpers;
using ServiceManager.ServiceCatalog.Helpers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// REST catalog for the portal: the user's offerings with their categories, top-level categories and favorites
	/// through ServiceRequestController, on the records of 05-catalog.sql and 16-catalog2.sql.
	/// </summary>
	public class RestCatalogTests
	{
		private readonly CatalogSession _user = new CatalogSession("User1", "SelfService");

		[Fact]
		public void OfferingsCarryTheirTopLevelCategoryAndTheUsersFavorite()
		{
			// The favorite is removed first so the add starts from a known state; a second add of
			// the same favorite is expected to return false.
			FavoritesHelper.RemoveCurrentUserFavorites(_user, "5E000000000000000000000000000002", FavoritesHelper.ServiceRequestFavoriteType);
			Assert.True(FavoritesHelper.AddCurrentUserFavorites(_user, "5E000000000000000000000000000002", FavoritesHelper.ServiceRequestFavoriteType));
			Assert.False(FavoritesHelper.AddCurrentUserFavorites(_user, "5E000000000000000000000000000002", FavoritesHelper.ServiceRequestFavoriteType));

			var controller = new ServiceRequestController { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };
			controller.Request.Properties[ContextConst.SessionContext] = _user;
			// The IsType check below requires an Ok result carrying the list of offerings with
			// categories.
			var result = controller.GetCategoryTemplate("6079D45FF0700CEDB2729BB1B3CD26D9", "_All_", "");

			var offerings = Assert.IsType<OkNegotiatedContentResult<List<ServiceReqTemplateListItemWithCategories>>>(result).Content;
			var laptop = offerings.Single(o => o.strName == "New Laptop");
			// Each top-level category is a pair of name and record id, in that order.
			Assert.Equal(new[] { "Hardware", "CA000000000000000000000000000001" }, laptop.TopLevelCategories.Single());
			Assert.False(laptop.Favorite);
			// Only the offering made a favorite above is flagged.
			Assert.True(offerings.Single(o => o.strName == "Software Installation").Favorite);
		}

		[Fact]
		public void AnOfferingWithoutCategoryIsLeftOutOfTheCategorisedList()
		{
			var name = "Cable " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
			// The offering is saved with an empty category list, so it belongs to no category.
			HEAT.ServiceCatalog.Controllers.ServicePublicationController.UpdatePublication(new CatalogSession("Admin", "Admin"), null,
				new HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateData { strName = name, lstCategories = new List<string>() },
				false, true, null, true, null, () => null, null, null, m => throw new System.Exception(m.ToString()));

			var controller = new ServiceRequestController { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };
			controller.Request.Properties[ContextConst.SessionContext] = _user;
			var offerings = Assert.IsType<OkNegotiatedContentResult<List<ServiceReqTemplateListItemWithCategories>>>(controller.GetCategoryTemplate("6079D45FF0700CEDB2729BB1B3CD26D9", "_All_", "")).Content;

			// The categorised offering is still present, so the absence above is not just an empty
			// list.
			Assert.DoesNotContain(offerings, o => o.strName == name);
			Assert.Contains(offerings, o => o.strName == "New Laptop");
		}

		[Fact]
		public void AFavoriteBeyondTheFirstTenOfferingsIsOnTheFirstPageOfFavorites()
		{
			// eleven offerings in name order, the last a favorite: a page of ten favorites holds it
			var tag = "Pager " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
			var ids = new List<string>();
			try
			{
				// The two-digit number (1 gives 01) makes name order match creation order, so the
				// favorite is the eleventh, past a first page of ten.
				for (int i = 1; i <= 11; i++)
				{
					ids.Add(HEAT.ServiceCatalog.Controllers.ServicePublicationController.UpdatePublication(new CatalogSession("Admin", "Admin"), null,
						new HEAT.ServiceCatalog.Models.ServiceReqTemplate.ServiceReqTemplateData { strName = tag + " " + i.ToString("00"), lstCategories = new List<string> { "CA000000000000000000000000000001" } },
						false, true, null, true, null, () => null, null, null, m => throw new System.Exception(m.ToString())).strRecId);
				}

				// The helper type is internal to the web assembly, so its static
				// GetCategoryTemplates is found by name and invoked by reflection; the argument
				// array must match its parameters in order.
				var helper = typeof(ROActionHelper).Assembly.GetType("SaaS.WebUI.RestAPI.Helpers.ServiceCatalogHelper");
				var page = (List<ServiceReqTemplateListItemWithCategories>)helper.GetMethod("GetCategoryTemplates").Invoke(null,
					new object[] { _user, 0, null, null, null, null, null, false, tag, null, null, new HashSet<string> { ids.Last() }, true, 1, 10 });

				// Only the favorite is expected on the page, so favorites are selected before
				// paging, not after.
				Assert.Equal(ids.Last(), Assert.Single(page).strRecId);
			}
			finally
			{
				using (var connection = new Connection(_user))
				using (var update = new Update("ServiceReqTemplate") { Connection = connection })
				{
					// Every created offering is set to Retired in finally, even when an assertion
					// failed.
					update.SetValue("Status", "Retired");
					update.AddWhere(r => r.tf["RecId"].In(ids));
					update.Execute();
				}
			}
		}

		[Fact]
		public void AFileUploadedForANewRequestIsFoundByItsTokenOnSubmit()
		{
			var controller = new ServiceRequestController();
			var token = System.Guid.NewGuid().ToString("N");
			// An upload is stored under its token; validation succeeds while it is stored and
			// fails once DeleteAttachment removes it.
			Assert.True(controller.StoreAttachment(token, new ServiceRequestController.AttachmentMemory()));
			Assert.True(controller.ValidateAttachment(token));
			controller.DeleteAttachment(token);
			Assert.False(controller.ValidateAttachment(token));
		}

		[Fact]
		public void ADateOfAUserWestOfUtcIsSavedWithItsNegativeOffset()
		{
			// a draft of Software Installation (05-catalog.sql) whose Version holds a date, sent by a browser 5 hours west of UTC
			var model = new ServiceRequestController.SubmitRequestModel
			{
				subscriptionId = "5B000000000000000000000000000002",
				parameters = new Dictionary<string, object> { { "SoftwareName", "Date pump" }, { "Version", new System.DateTime(2026, 3, 1, 10, 0, 0, System.DateTimeKind.Utc) } },
				attachmentsToDelete = new List<string[]>(),
				strUserId = "User1",
				formName = "ServiceReq.ServicePortalForm",
				localOffset = 300
			};
			// A localOffset of 300 minutes means five hours west of UTC, so the sent 10:00 UTC
			// value is expected as 05:00 with offset -05:00.
			var draft = new ROActionHelper().SubmitRequest(_user, model, "draft").strRequestRecId;
			try
			{
				using (var connection = new Connection(_user))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("ServiceReqParam");
					query.AddFields("ParameterValue");
					query.AddWhere(r => r.tf["ParentLink_RecID"] == draft && r.tf["ParameterName"] == "Version");
					Assert.Equal("2026-03-01T05:00:00-05:00", query.Select(r => r.tf["ParameterValue"].FetchString()).Single());
				}
			}
			finally
			{
				// The draft is removed even when the check fails.
				new ROActionHelper().RemoveRequestById(_user, new ServiceRequestController.SubmitRequestModel { serviceReqDraftId = draft });
			}
		}

		[Fact]
		public void ARequestReadInOneTenantIsNotAnsweredToAnother()
		{
			// GET api/rest/ServiceRequest/{id} keeps its answer 30 s: a draft of the tenant, read by its user, then asked for by a
			// user of the staging tenant, whose database (tenant_staging, tools/db/db.sh) has no such request
			var draft = new ROActionHelper().SubmitRequest(_user, new ServiceRequestController.SubmitRequestModel { subscriptionId = "5B000000000000000000000000000002",
				parameters = new Dictionary<string, object> { { "SoftwareName", "Cache pump" } }, attachmentsToDelete = new List<string[]>(), strUserId = "User1", formName = "ServiceReq.ServicePortalForm" }, "draft").strRequestRecId;
			string sessionId = System.Guid.NewGuid().ToString("N");
			// A second database is attached under the staging host name for a new session id, so a
			// session of that tenant reads tenant_staging; the port comes from TENANT_DB_PORT,
			// with 55433 as the fallback.
			ODB.AttachDatabase("localhost_staging", sessionId, new ConnectionParams("SqlServerStandIn",
				$"Host=127.0.0.1;Port={System.Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433"};Database=tenant_staging;Username=postgres;Pooling=true", false, "localhost_staging"), false);
			// The staging user has the same name and role as the tenant user, so only the tenant
			// differs between the two reads.
			var staging = new SessionContext(new SessionInfo("localhost_staging", sessionId, "User1", new MetaDataDefinition.SecondaryKeyInfo { Role = "SelfService" }));
			// Each call builds a new controller, so an answer reused on the second read could only
			// come from the shared cache.
			System.Func<ISessionContext, IHttpActionResult> get = session =>
			{
				var controller = new ServiceRequestController { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };
				controller.Request.Properties[ContextConst.SessionContext] = session;
				return controller.GetRequest(draft);
			};
			try
			{
				// The first read fills the cache with an Ok answer; the staging read must get a
				// response message result instead of that cached answer.
				Assert.IsType<OkNegotiatedContentResult<Newtonsoft.Json.Linq.JObject>>(get(_user));
				Assert.IsType<ResponseMessageResult>(get(staging));
			}
			finally
			{
				new ROActionHelper().RemoveRequestById(_user, new ServiceRequestController.SubmitRequestModel { serviceReqDraftId = draft });
			}
		}
	}
}
