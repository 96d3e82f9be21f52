/*
 * Drives the catalog design controllers on seeded catalog records: it publishes an offering,
 * creates agreements and lists agreements through the Agreements web service. Each test makes its
 * own offering name or org unit from a new Guid, so reruns on the same database do not collide
 * with earlier rows. The listing test creates an agreement for another org unit, which must stay
 * out of Admin's list. It warms the cache, the command timeout and the grid metadata, builds a
 * System.Web request by hand, and clears HttpContext.Current in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Agreement;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using Newtonsoft.Json.Linq;
using SaaS.WebUI;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// Designing offerings and agreements through the catalog's controllers on the records of 05-catalog.sql.
	/// </summary>
	public class CatalogDesignTests
	{
		/// <summary>
		/// Seeded record ids of a service, a package and the Hardware category.
		/// </summary>
		private const string WorkplaceService = "C1000000000000000000000000000001";
		private const string GoldPackage = "5A000000000000000000000000000001";
		private const string Hardware = "CA000000000000000000000000000001";

		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void PublishedOfferingIsOfferedInItsCategoryAndItsNameStaysUnique()
		{
			var name = "Docking Station " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var data = new ServiceReqTemplateData
			{
				strName = name,
				strDescription = "A dock",
				lstCategories = new List<string> { Hardware },
				lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Desk", strRequiredExpression = "true" } }
			};

			// Every message the controller reports is thrown, so a failed publication stops the
			// test here.
			var published = ServicePublicationController.UpdatePublication(_admin, null, data, false, true, null, true, null, () => null, null, null, m => throw new Exception(m.ToString()));

			// The published offering comes back with its single "Desk" parameter.
			Assert.Equal("Desk", Assert.Single(published.lstParameters).strName);
			// The lower-case search text "dock" finds "Docking Station" in the Hardware category.
			Assert.Contains(name, ServiceReqTemplateController.GetSubscriptionsList(Hardware, "dock", 10, _admin).Select(t => t.strName));
			// Saving another publication under the same name in upper case is refused. The message
			// callback turns the refusal into the expected Exception, so the name check ignores
			// letter case.
			Assert.Throws<Exception>(() => ServicePublicationController.SaveAsPublication(_admin, null, published.strRecId, name.ToUpperInvariant(), null, () => null, null,
				m => throw new Exception(m.ToString())));
		}

		[Fact]
		public void AgreementSubscribesTheOrgUnitAndReplacingItAsksFirst()
		{
			// "OU" plus thirty hex characters gives a 32-character id. It has never been used, so
			// no agreement exists for it yet.
			var orgUnit = "OU" + Guid.NewGuid().ToString("N").Substring(0, 30);
			var data = new AgreementData { strServiceId = WorkplaceService, strPackageId = GoldPackage, strOrgUnitId = orgUnit };

			var created = AgreementController.CreateAgreement(data, _admin, () => null);

			Assert.True(created.Success);
			// The new agreement picks up the package's two templates, in this order.
			Assert.Equal(new[] { "5E000000000000000000000000000001", "5E000000000000000000000000000002" }, AgreementController.GetExtAgreementData(created.RecId, _admin).lstTemplateIds);
			// Checking the same service, package and org unit again now finds the agreement just
			// created and returns a confirmation message.
			Assert.NotNull(AgreementController.CheckAgreementsOverriding(data, _admin).ConfirmationMsg);
			// An agreement without an org unit is refused with an error message instead of being
			// created.
			Assert.NotNull(AgreementController.CreateAgreement(new AgreementData { strServiceId = WorkplaceService, strPackageId = GoldPackage }, _admin, () => null).ErrorMsg);
		}

		[Fact]
		public void AgreementsListTheUsersOrgUnitsAgreementsWithServiceAndPackageByServiceCode()
		{
			const string it = "207A63E52364A3046D973EE8251FBAC3"; // Admin's org unit; Sales' agreement is not listed
			// Creates an agreement as Admin and returns its record id.
			Func<string, string, string, string> create = (service, package, orgUnit) => AgreementController.CreateAgreement(
				new AgreementData { strServiceId = service, strPackageId = package, strOrgUnitId = orgUnit }, _admin, () => null).RecId;
			var workplace = create(WorkplaceService, GoldPackage, it);
			var network = create("C1000000000000000000000000000002", "5A000000000000000000000000000002", it);
			// This agreement belongs to Sales' org unit and must not appear in Admin's list.
			create(WorkplaceService, GoldPackage, "47442BF104501475B3AE4932844FD0BB");
			SaaS.WebUI.Licensing.License.Start();
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			// the licence check's cache, the commands and the metadata read their settings before the System.Web request hides App.config
			_ = HEAT.Cache.HeatCacheController.Cache;
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			global::DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>("WebUI.Agreements", session);
			// as the signed-in Admin calls Agreements.asmx GetAgreements
			var context = SystemWebContext.Create("http://localhost/ServiceCatalog/Agreements.asmx/GetAgreements", "", System.IO.TextWriter.Null);
			context.Items[ContextConst.SessionToken] = "token";
			context.Items[ContextConst.SessionRole] = "Admin";
			context.Items[ContextConst.SessionContext] = session;
			System.Web.HttpContext.Current = context;
			JObject answer;
			// HttpContext.Current is set only around the call and cleared in the finally block.
			try { answer = JObject.Parse(new SaaS.WebUI.ServiceCatalog.Agreements().GetAgreements(0, "", "", new SaaS.WebUI.Handlers.GridParams())); }
			finally { System.Web.HttpContext.Current = null; }

			// Rows are keyed by each field's mapping, so field names are turned into their
			// mappings before the row values are read.
			var keys = answer["metaData"]["fields"].ToDictionary(f => (string)f["name"], f => (string)f["mapping"]);
			// Each row becomes "record id|service name|package name" for a single ordered
			// comparison.
			var rows = answer["rows"].Select(r => string.Join("|", new[] { "RecId", "[join:Ser]Name", "[join:Pkg]Name" }.Select(k => (string)r[keys[k]])));

			// NET before WPL: the list's own sort by the service's code
			Assert.Equal(new[] { network + "|Network Service|Network Standard", workplace + "|Workplace Service|Workplace Gold" }, rows);
		}
	}
}
