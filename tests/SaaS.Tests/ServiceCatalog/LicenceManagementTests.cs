/*
 * Tests licence management: importing purchase data through the queued action broker, the check
 * for already imported files, the merged catalog search, resolving device locations under the web
 * application's web.config, and importing a catalog recognition rule. NewImport stores the CSV
 * text in an FRS_LM_PurchaseDataImport row and hands that row's id to the broker. The import tests
 * read the resulting rows right after that call returns. Read returns each matching row as its
 * field values joined by '|', sorted, so the assertions do not depend on the order in which rows
 * are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.CatalogServiceBroker;
using SaaS.Tests.Records;
using SaaS.WebUI;
using SaaS.WebUI.Handlers;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	public class LicenceManagementTests
	{
		/// <summary>
		/// Stores the file text and hands the import's record id to the broker, then returns that
		/// id for the reads that follow.
		/// </summary>
		private static string NewImport(SessionContext session, string fileData)
		{
			// The id is upper-case hex without dashes, in the same form as the seeded record ids.
			string recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = RecordSession.Open(session))
			{
				var insert = new Insert("FRS_LM_PurchaseDataImport") { Connection = connection };
				insert.SetValue("RecId", recId);
				insert.SetValue("FileName", recId + ".csv");
				insert.SetValue("FileData", fileData);
				insert.Execute();
			}
			// what LicenseManagerService.ImportPurchaseData hands the import to
			using (var broker = new QueuedActionServiceClient())
			{
				// The broker gets the tenant, the login, the role and the import record to
				// process.
				broker.ImportPurchaseData(RecordSession.TenantId, "Admin", "Admin", recId);
			}
			return recId;
		}

		/// <summary>
		/// Selects the given fields of the rows whose keyField equals recId. Each row becomes its
		/// values joined by '|', and the rows are sorted ordinally by OrderBy.
		/// </summary>
		private static string[] Read(SessionContext session, string table, string keyField, string recId, params string[] fields)
		{
			using (var connection = RecordSession.Open(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(table);
				query.AddFields(fields);
				query.AddWhere(r => r.tf[keyField] == (DataValue)recId);
				return query.Select(r => string.Join("|", fields.Select(f => r.tf[f].GetString()))).OrderBy(s => s).ToArray();
			}
		}

		[Fact]
		public void ImportedPurchaseLinesBecomeItemsOfTheirCatalogSku()
		{
			var session = RecordSession.Admin();
			// The header line yields no item. The lower-case "cw-12-std" is stored as "CW-12-STD",
			// and the second line has no unit price. Both lines map to GSC-SKU-0001, and 25 + 5
			// gives the 30 licences in the message.
			string recId = NewImport(session, "PartNumber,Quantity,UnitPrice\ncw-12-std,25,199.00\nCW-12-STD,5\n");

			Assert.Equal(new[] { "CW-12-STD|25|GSC-SKU-0001", "CW-12-STD|5|GSC-SKU-0001" },
				Read(session, "FRS_LM_PurchaseItem", "PurchaseDataImportLink_RecID", recId, "PartNumber", "Quantity", "GscId"));
			Assert.Equal(new[] { "Success|2 purchase items, 30 licences" }, Read(session, "FRS_LM_PurchaseDataImport", "RecId", recId, "ImportStatus", "ImportMessage"));
		}

		[Fact]
		public void AnImportThatSucceededIsAlreadyImportedAndAFailedOneIsNot()
		{
			var session = RecordSession.Admin();
			// A single valid line with no header line: this import succeeds.
			string imported = NewImport(session, "CW-12-STD,2\n");
			// An unknown part number: this import fails.
			string failed = NewImport(session, "XX-99-PRO,4");

			// LicenseManagerService.ImportPurchaseData refuses the first again and imports the second again
			Assert.True(SaaS.WebUI.LicenseManager.ImportPurchaseDataHelper.PurchaseDataImportFileExists(imported, session));
			Assert.False(SaaS.WebUI.LicenseManager.ImportPurchaseDataHelper.PurchaseDataImportFileExists(failed, session));
		}

		[Fact]
		public void ALineOfAPartNumberNotInTheCatalogFailsTheWholeImport()
		{
			var session = RecordSession.Admin();
			string recId = NewImport(session, "CW-12-STD,2\nXX-99-PRO,4");

			Assert.Empty(Read(session, "FRS_LM_PurchaseItem", "PurchaseDataImportLink_RecID", recId, "PartNumber"));
			Assert.Equal(new[] { "Failed|Line 2: part number 'XX-99-PRO' is not in the catalog" }, Read(session, "FRS_LM_PurchaseDataImport", "RecId", recId, "ImportStatus", "ImportMessage"));
		}
	

		[Fact]
		public void ACatalogSearchListsTheTenantsRecordsThenTheCatalogObjectsItDoesNotHold()
		{
			var session = RecordSession.Admin();
			using (var connection = RecordSession.Open(session))
			{
				// A German language row linked to GSC-LNG-0002 makes that catalog object one the
				// tenant already holds.
				var insert = new Insert("FRS_LM_SoftwareLanguage") { Connection = connection };
				insert.SetValue("RecId", Guid.NewGuid().ToString("N").ToUpperInvariant());
				insert.SetValue("Language", "German");
				insert.SetValue("GscId", "GSC-LNG-0002");
				insert.Execute();
			}
			// The search covers FRS_LM_SoftwareLanguage#, with a page of 1000 rows so every match
			// fits.
			var grid = new GridParams { PageSize = 1000, SearchInfo = new GridSearchInfo { ObjectName = "FRS_LM_SoftwareLanguage#" } };
			grid.SearchInfo.Query.Add(new SearchCondition { ObjectId = "FRS_LM_SoftwareLanguage#", FieldName = "Language", Condition = "{}", FieldValue = "N" });
			var rows = new List<string>();
			string error = null;

			// Rows arrive as "Language|RecId" through the first callback, and an error message
			// through the second.
			new SaaS.LM.GscPagingQuery().GetMergedRows(grid, r => rows.AddRange(r.Select(x => x.tf["Language"].GetString() + "|" + x.tf["RecId"].GetString())), e => error = e, session);

			Assert.Null(error);
			// The last row is English with an empty RecId: a catalog object the tenant does not
			// hold, listed after the tenant's own records.
			Assert.Equal("English|", rows.Last());
			// Every earlier row is a tenant German record, including any left by earlier runs;
			// GSC-LNG-0002 is not listed a second time from the catalog.
			Assert.All(rows.Take(rows.Count - 1), r => Assert.StartsWith("German|", r));
		}

		[Fact]
		public void ResolvingDeviceLocationsOpensAndClosesTheClientOfTheQueuedActionHandlerThatWebConfigNames()
		{
			// InventoryManagerService.asmx IMActionResolveDeviceLocations under the program's web.config (this process's configuration
			// hides its sections once a test has made a System.Web request, see SystemWebContext)
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the test binaries to the first folder that contains 001_SaaSWebUI, the
			// folder that holds src/web.config.
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			// A new AppDomain uses web.config as its configuration file, so the service reads the
			// web application's sections.
			var domain = AppDomain.CreateDomain("web.config", null, new AppDomainSetup
			{
				ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
				ConfigurationFile = System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src", "web.config")
			});
			try
			{
				// The call runs inside the new domain. The test passes if it throws nothing.
				domain.DoCallBack(() => new SaaS.WebUI.Services.InventoryManagerService().IMActionResolveDeviceLocations("10.4.0.1", "10.4.0.9", "t7i-subnet"));
			}
			finally
			{
				// Unloading in finally removes the domain even when the call throws.
				AppDomain.Unload(domain);
			}
		}

		[Fact]
		public void ACatalogRecognitionRuleIsImportedLinkedToItsManufacturer()
		{
			var session = RecordSession.Admin();
			using (var connection = RecordSession.Open(session))
			{
				// A manufacturer linked to GSC-MFR-0001 gives the imported rule a tenant
				// manufacturer to link to.
				var insert = new Insert("Manufacturer") { Connection = connection };
				insert.SetValue("RecId", Guid.NewGuid().ToString("N").ToUpperInvariant());
				insert.SetValue("Manufacturer", "Contoso Software");
				insert.SetValue("GscId", "GSC-MFR-0001");
				insert.Execute();
			}
			// the cache, the commands and the metadata read their settings before the System.Web request hides App.config
			_ = HEAT.Cache.HeatCacheController.Cache;
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			global::DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>("Manufacturer#", session);
			// as the signed-in Admin calls LicenseManagerService.asmx ImportCatalogObject
			var context = SystemWebContext.Create("http://localhost/services/LicenseManagerService.asmx/ImportCatalogObject", "", System.IO.TextWriter.Null);
			// Only the session context is put into the request items for this call.
			context.Items[ContextConst.SessionContext] = session;
			System.Web.HttpContext.Current = context;
			string rule;
			try
			{
				// Returns the record id of the imported rule.
				rule = new SaaS.WebUI.Services.LicenseManagerService().ImportCatalogObject("GSC-RUL-0001", "FRS_LM_RecognitionRule#");
			}
			finally { System.Web.HttpContext.Current = null; }

			string[] imported = Read(session, "FRS_LM_RecognitionRule", "RecId", rule, "Name", "Version", "ManufacturerLink_RecID").Single().Split('|');
			Assert.Equal("Contoso Writer 12.x|12.*", imported[0] + "|" + imported[1]);
			// The rule's manufacturer link leads to the manufacturer whose GscId is GSC-MFR-0001.
			Assert.Equal(new[] { "GSC-MFR-0001" }, Read(session, "Manufacturer", "RecId", imported[2], "GscId"));
		}
	}
}
