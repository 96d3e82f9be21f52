/*
 * Tests the offering designer: publishing a draft over its offering, activating and deactivating
 * an offering in design, reading and searching the offerings grid, and reading a posted fulfilment
 * plan back as its concrete class. NewDesign creates each offering in design status with a random
 * name suffix, so each test works on a fresh record. Setup calls the web assembly's internal setup
 * controller by reflection and rethrows the inner exception, so tests can assert on the
 * controller's own exception types. Grid tests parse the JSON answer of GridData2 and look fields
 * up through its metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.ServiceCatalog.Models.Fulfillment;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using HEAT.ServiceCatalog.Models.Subscription;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.ServiceCatalog.Fulfillment;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// The offerings list (grid WebUIServiceReqTemplate of 42-offer.sql), a published offering's draft published back over it,
	/// and activation of an offering in design (ApplicationSetup), on the records of 05-catalog.sql.
	/// </summary>
	public class OfferingDesignTests
	{
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		// ApplicationSetup.asmx's controller is internal to the web assembly
		private void Setup(string method, params object[] args)
		{
			// The type is looked up by full name in the assembly that holds GridData2; if it is
			// not found, GetType returns null and the next line throws.
			var controller = typeof(GridData2).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.ApplicationSetupController");
			// The session always goes first, followed by the test's arguments in order; GetMethod
			// by name alone requires that the method is not overloaded.
			try { controller.GetMethod(method).Invoke(null, new object[] { _admin }.Concat(args).ToArray()); }
			catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
		}

		private string NewDesign(string name)
		{
			// Six hex characters of a new Guid keep names apart across runs; the single Reason
			// parameter is the one the draft test expects to keep ahead of the added one.
			var data = new ServiceReqTemplateData
			{
				strName = name + " " + Guid.NewGuid().ToString("N").Substring(0, 6),
				strStatus = ServicePublicationController.DesignStatus,
				lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Reason" } }
			};
			// Returns the record id of the saved design; any error reported to the callback
			// becomes an exception.
			return ServicePublicationController.UpdatePublication(_admin, null, data, false, true, null, false, null, () => null, null, null,
				m => throw new Exception(m.ToString())).strRecId;
		}

		[Fact]
		public void PublishedDraftIsWrittenOverItsOfferingAndRemoved()
		{
			var id = NewDesign("Headset");
			// The draft is a separate record from the offering, as the NotEqual check below
			// confirms.
			var draft = DraftController.GetPublicationDraft(_admin, null, id, null, () => null);
			var draftId = draft.strRecId;
			draft.strDescription = "Wireless";
			draft.lstParameters.Add(new scServiceReqTemplateParam { strName = "Colour" });

			var access = new List<AccessItem> { new AccessItem { CanView = true, RelatedObjects = { { "OrganizationalUnit#.", "207A63E52364A3046D973EE8251FBAC3" } } } };
			// Publishing the draft is expected to write its changes and the access list over the
			// original id and to delete the draft record.
			var published = ServicePublicationController.UpdatePublication(_admin, null, draft, false, false, access, false, null, () => new ExecuteAction(), null, null,
				m => throw new Exception(m.ToString()));

			Assert.NotEqual(id, draftId);
			Assert.Equal(id, published.strRecId);
			Assert.Equal(("Wireless", "Published"), (published.strDescription, published.strStatus));
			Assert.Equal(new[] { "Reason", "Colour" }, published.lstParameters.Select(p => p.strName));
			// A null English name for the draft id shows that the draft record is gone.
			Assert.Null(ServiceReqTemplateController.GetEnglishNameByTemplateId(draftId, _admin));
			using (var c = new Connection(_admin))
				Assert.Equal("207A63E52364A3046D973EE8251FBAC3", Assert.Single(AccessController.GetAccessItems(_admin, c, id)).RelatedObjects["OrganizationalUnit#."]);
		}

		[Fact]
		public void ActivatingWithOrgUnitsSubscribesThemAndDeactivatingPutsItBackInDesign()
		{
			var id = NewDesign("Tablet");
			var orgUnits = new List<string> { "207A63E52364A3046D973EE8251FBAC3", "47442BF104501475B3AE4932844FD0BB" };

			// Activation with org units is expected to set the published automatic status and
			// subscribe each unit; the local status function re-reads the template on a new
			// connection each time, so it sees each change.
			Setup("ActivateRequestOfferingAndSubscribe", id, orgUnits);
			string status() { using (var c = new Connection(_admin)) return ServiceReqTemplateController.GetRequestTemplate(id, null, c, ServiceReqTemplateType.Publication, _admin, null).strStatus; }

			Assert.Equal(ServicePublicationController.PublishedAutomaticStatus, status());
			using (var c = new Connection(_admin))
				Assert.Equal(orgUnits, ServiceReqSubscriptionController.GetOrgUnitsTemplateSubscribedTo(id, SubscriptionType.OrgUnit, c).OrderBy(o => o));
			Setup("DeactivateRequestOffering", id);
			Assert.Equal(ServicePublicationController.DesignStatus, status());
			// Activating this id is expected to fail with ArgumentException, which Setup unwraps
			// from the reflection wrapper.
			Assert.Throws<ArgumentException>(() => Setup("ActivateRequestOffering", "00000000000000000000000000000000"));
		}

		[Fact]
		public void OfferingsGridNamesEachFieldItsRowKeyWithTheOfferingsAccess()
		{
			// An access field of a related table, in bracketed path form, is added to the grid's
			// fields, so the answer's metadata must name it.
			var access = "[ServiceReqTemplateEntityAccess#.EntityAccess]CanEdit";
			var answer = JObject.Parse(new GridData2(new GridParams { GridDefName = "WebUIServiceReqTemplate", PageSize = 100, AddFields = new List<string> { "IsExternal", access } }, _admin).GetRows());

			// Row values are keyed by mapping names, not field names, so the metadata is turned
			// into a name-to-mapping map before the Name column is read.
			var keys = answer["metaData"]["fields"].ToDictionary(f => (string)f["name"], f => (string)f["mapping"]);
			var names = answer["rows"].Select(r => (string)r[keys["Name"]]).ToList();

			Assert.Contains(access, keys.Keys);
			Assert.Contains("New Laptop", names);
			Assert.Contains("Software Installation", names);
			// This equality holds only while every offering fits on the single page of 100 rows.
			Assert.Equal(names.Count, (int)answer["metaData"]["pagingInfo"]["numberRows"]);
		}

		[Fact]
		public void OfferingsSearchMatchesTheTextInTheNameAndLeavesFieldConditionsToTheGrid()
		{
			var search = new List<SearchCondition>
			{
				new SearchCondition { ConditionType = SearchConditionType.FullText, Condition = "=", FieldValue = "laptop" },
				new SearchCondition { ConditionType = SearchConditionType.Normal, Condition = "=", FieldName = "Status", FieldValue = "Published" }
			};
			var grid = new GridData2(new GridParams { GridDefName = "WebUIServiceReqTemplate", PageSize = 100 }, _admin);
			// as ServicePublication.GetRequestOfferings searches
			grid.OnQueryCreated += q => HEAT.KnowledgeBase.Controllers.KnowledgeController.AddFulltextCondition(_admin, q, "ServiceReqTemplate#", search, false, true);

			// The f0 mapping is read as the offering name.
			var rows = JObject.Parse(grid.GetRows())["rows"].Select(r => (string)r["f0"]).ToList();

			Assert.Contains("New Laptop", rows);
			Assert.DoesNotContain("Software Installation", rows);
		}
	
		[Fact]
		public void PostedFulfilmentPlanIsThePlanItsTypeNames()
		{
			// the converter that web.config registers for the script services
			var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			serializer.RegisterConverters(new[] { new FulfillmentConverter() });
			var plan = new FulfillmentEmailPlan { strTo = "laptops@localhost", strSubject = "Laptop requested" };

			// The plan is serialized on its own and spliced into a template's JSON, so the
			// registered converter has to rebuild the concrete plan class from it.
			var data = serializer.Deserialize<ServiceReqTemplateData>("{\"strName\":\"Laptop\",\"FulfillmentAction\":" + serializer.Serialize(plan) + "}");

			var read = Assert.IsType<FulfillmentEmailPlan>(data.FulfillmentAction);
			Assert.Equal(("laptops@localhost", "Laptop requested"), (read.strTo, read.strSubject));
			// An unknown plan type name is expected to raise ArgumentException instead of yielding
			// some other plan or null.
			Assert.Throws<ArgumentException>(() => serializer.Deserialize<ServiceReqTemplateData>("{\"FulfillmentAction\":{\"FulfillmentPlanType\":\"Fax\"}}"));
		}
	}
}
