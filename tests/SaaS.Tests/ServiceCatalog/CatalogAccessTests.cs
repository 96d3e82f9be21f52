/*
 * Checks which service offerings a self-service user sees in the catalog and in their subscription
 * lists. NewOfferingSubscribedBySales publishes an offering with a unique name in design status,
 * then activates it with a Sales subscription. The activation goes through the admin setup
 * controller, reached by reflection. User1Catalog reads the catalog list as the administrator,
 * filtered for User1. MySubscriptions calls the ServiceSubscription web service inside a
 * hand-built System.Web request and returns the f4 value of each JSON row. xUnit builds one class
 * instance per test, so each test gets its own _admin session.
 */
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
	/// The catalog list a self-service user browses keeps to the offerings' access rows (Frs_ServiceCatalog_Access) for the user's
	/// org unit, and lists offerings published automatically (ApplicationSetup.ActivateRequestOfferingAndSubscribe); User1 is in Sales (04-business.sql).
	/// </summary>
	public class CatalogAccessTests
	{
		/// <summary>
		/// These are seeded record ids. Sales and Hr are the org units that the access rows link
		/// to. User1 is the user whose catalog User1Catalog lists.
		/// </summary>
		private const string Sales = "47442BF104501475B3AE4932844FD0BB", Hr = "A803C1CB37E6FDD1CDCD2C729F041ADE", User1 = "6079D45FF0700CEDB2729BB1B3CD26D9";
		/// <summary>
		/// CatalogSession attaches its own connection under a new session id when it is
		/// constructed.
		/// </summary>
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		/// <summary>
		/// Returns the record id of a new offering. A six-character random suffix keeps the name
		/// unique across runs; CatalogDesignTests shows that a second offering with the same name,
		/// in any letter case, is refused.
		/// </summary>
		private string NewOfferingSubscribedBySales(string name)
		{
			var data = new ServiceReqTemplateData
			{
				strName = name + " " + Guid.NewGuid().ToString("N").Substring(0, 6),
				strStatus = ServicePublicationController.DesignStatus,
				lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Reason" } },
				lstCategories = { "CA000000000000000000000000000001" }
			};
			// The last callback turns any message the publication reports into an exception, so a
			// refused publication fails the test here instead of returning an empty id.
			var id = ServicePublicationController.UpdatePublication(_admin, null, data, false, true, null, false, null, () => null, null, null,
				m => throw new Exception(m.ToString())).strRecId;
			// The controller is looked up by name in the assembly that holds GridData2.
			// ActivateRequestOfferingAndSubscribe is static, so Invoke gets a null target. It
			// subscribes only the org units in the list, here Sales.
			var controller = typeof(GridData2).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupController");
			controller.GetMethod("ActivateRequestOfferingAndSubscribe").Invoke(null, new object[] { _admin, id, new List<string> { Sales } });
			return id;
		}

		/// <summary>
		/// Lists offerings across "_All_" with empty search text on User1's behalf and keeps only
		/// their record ids for Contains checks.
		/// </summary>
		private List<string> User1Catalog() =>
			ServiceReqTemplateController.GetSubscriptionsList("_All_", "", 0, _admin, null, User1).Select(t => t.strRecId).ToList();

		[Fact]
		public void OfferingsAreListedOnlyWhereTheirAccessRowsLetTheUsersOrgUnitView()
		{
			string hrOnly = NewOfferingSubscribedBySales("Monitor"), salesView = NewOfferingSubscribedBySales("Dock");
			// Before any access row exists, the new offering is listed for User1. This shows that
			// the access rows added below, not the subscription, are what later hide it.
			Assert.Contains(hrOnly, User1Catalog());

			using (var transaction = new HEAT.SelfService.Models.scObjects.scObjectTransaction(_admin))
			{
				// hrOnly may be viewed and subscribed only by Hr. salesView may be viewed by Sales
				// but has no CanSubscribe. The test then expects view access alone to be enough
				// for the catalog list.
				AccessController.InsertAccessItems(_admin, new List<AccessItem>
				{
					new AccessItem { ServiceReqTemplateLink = hrOnly, CanView = true, CanSubscribe = true, RelatedObjects = { { "OrganizationalUnit#.", Hr } } },
					new AccessItem { ServiceReqTemplateLink = salesView, CanView = true, RelatedObjects = { { "OrganizationalUnit#.", Sales } } }
				}, transaction, null, null);
				var response = new SaveAndActionResponse();
				// Execute applies the inserts gathered in the transaction, collecting errors into
				// the response, and Commit ends it. The catalog read afterwards uses a separate
				// query, so the rows must be committed first.
				transaction.Execute(response.errors, new ExecuteAction(), response);
				transaction.Commit();
			}

			var listed = User1Catalog();
			// User1 is in Sales, so the Hr-only row now hides hrOnly, while Sales' view row keeps
			// salesView listed.
			Assert.DoesNotContain(hrOnly, listed);
			Assert.Contains(salesView, listed);
		}

		// as the signed-in user calls ServiceCatalog/ServiceSubscription.asmx/GetMySubscriptions (or another list): the offerings of the rows
		private static List<string> MySubscriptions(string loginId, Func<SaaS.WebUI.ServiceCatalog.ServiceSubscription, string> list = null)
		{
			// A new session id is used for every call. The port comes from TENANT_DB_PORT and
			// falls back to 55433.
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433", sessionId = Guid.NewGuid().ToString("N");
			// The database is attached under the host "localhost", the same host that the
			// SessionInfo below names, so the session finds its connection.
			ODB.AttachDatabase("localhost", sessionId, new ConnectionParams("SqlServerStandIn", $"Host=127.0.0.1;Port={port};Database=tenant;Username=postgres;Pooling=true", false, "localhost"), false);
			// The secondary key gives the session the SelfService role, matching the role put into
			// the request items.
			var session = new SaaS.WebUI.SessionContext(new SessionInfo("localhost", sessionId, loginId, new MetaDataDefinition.SecondaryKeyInfo { Role = "SelfService" }));
			// the cache, the commands and the metadata read their settings before the System.Web request hides App.config
			_ = HEAT.Cache.HeatCacheController.Cache;
			Command.SetThreadLevelCommandTimeout(60);
			Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>("WebUI.Subscriptions", session);
			// The URL is only for the request object. The response body is thrown away through
			// TextWriter.Null, because the method's return value is read instead.
			var context = SystemWebContext.Create("http://localhost/ServiceCatalog/ServiceSubscription.asmx/GetMySubscriptions", "", System.IO.TextWriter.Null);
			// The web service reads the token, role, login and session context from these items
			// rather than from a real sign-in.
			context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			context.Items[SaaS.WebUI.ContextConst.SessionRole] = "SelfService";
			context.Items[SaaS.WebUI.ContextConst.SessionUser] = loginId;
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			// HttpContext.Current is set only for the call. The finally block clears it so later
			// code on the same thread sees no request.
			System.Web.HttpContext.Current = context;
			try
			{
				// With no list function the call is GetMySubscriptions. Each row's "f4" value is
				// taken as the offering's record id; the page test builds its rows in the same
				// shape so that this parse serves it too.
				return Newtonsoft.Json.Linq.JObject.Parse((list ?? (s => s.GetMySubscriptions()))(new SaaS.WebUI.ServiceCatalog.ServiceSubscription()))["rows"].Select(r => (string)r["f4"]).ToList();
			}
			finally { System.Web.HttpContext.Current = null; }
		}

		// my subscriptions are those the signed-in user has requested through (the requests joined as Soffr), not another user's
		[Fact]
		public void MySubscriptionsAreThoseTheSignedInUserRequestedThrough()
		{
			// The request is submitted as User1 so that only User1's subscriptions should include
			// the offering.
			var user1 = new CatalogSession("User1", "SelfService");
			var data = new ServiceReqTemplateData
			{
				strName = "Projector " + Guid.NewGuid().ToString("N").Substring(0, 6),
				strStatus = ServiceReqTemplateController.PublishedStatus,
				lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Reason" } }
			};
			string offering = ServicePublicationController.UpdatePublication(_admin, null, data, false, true, null, true, null, () => null, null, null,
				m => throw new Exception(m.ToString())).strRecId;
			string subscription;
			// Single fails the test if publishing created no subscription row for the offering, or
			// more than one.
			using (var query = new Query { Connection = new Connection(_admin) })
			{
				query.AddTable("ServiceReqSubscription");
				query.AddFields("RecId");
				query.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == offering);
				subscription = query.Select(r => r.tf["RecId"].FetchString()).Single();
			}

			// The "Reason" key matches the name of the offering's only parameter.
			var result = ServiceReqController.SubmitRequest(subscription, null, new Dictionary<string, object> { { "Reason", "Room 4 beamer" } }, null, null, user1, () => null, null, null, null);
			Assert.True(result.bSuccess, result.strMessage);

			Assert.Contains(offering, MySubscriptions("User1"));
			// User2 never requested through the offering, so it must not appear in that user's
			// list.
			Assert.DoesNotContain(offering, MySubscriptions("User2"));
		}

		// the subscription list keeps the subscriptions that nobody has requested through
		[Fact]
		public void SubscriptionsNobodyRequestedThroughAreListed()
		{
			// The offering is subscribed for Sales but nobody has requested through it.
			string offering = NewOfferingSubscribedBySales("Badge");
			SaaS.WebUI.Licensing.License.Start(); // as the application starts it: the list asks the licence for the service catalog
			// A page size of 5000 keeps the new offering from being paged out behind the seeded
			// offerings and those left by earlier runs.
			Assert.Contains(offering, MySubscriptions("User1", s => s.GetSubscriptions(0, null, null, null, new GridParams { PageSize = 5000 })));
		}

		// the pages of an offering's list parameter (HardwarePriceItems, two values) as the request form pages them; a page after its last value is empty
		[Fact]
		public void APageOfAListParameterAfterItsLastValueIsEmpty()
		{
			SaaS.WebUI.Licensing.License.Start();
			// The call replaces the subscription list with a page of list HardwareList, five
			// values per page, for the given page number. Each returned row's second value is
			// wrapped as "f4" so that MySubscriptions parses it.
			Func<int, List<string>> page = number => MySubscriptions("User1", s => new Newtonsoft.Json.Linq.JObject { ["rows"] = new Newtonsoft.Json.Linq.JArray(s.GetValidationListValuesPaging(null,
				"6C7E2A1F0B3D4E5F8A9B0C1D2E3F4A51", null, null, null, null, null, 5, number).Select(r => new Newtonsoft.Json.Linq.JObject { ["f4"] = (string)r[1] })) }.ToString());

			// With two values and five per page, page 1 holds both values in the list's order.
			// Page 2 starts after the last value, so it is empty.
			Assert.Equal(new[] { "Laptop14", "DeskPhone" }, page(1));
			Assert.Empty(page(2));
		}
	}
}
