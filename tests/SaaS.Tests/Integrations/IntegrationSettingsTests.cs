/*
 * Tests of the integration settings pages, each run with an admin session from RecordSession.Admin
 * against the tenant database. IntegrationController creates common connections, services,
 * connections and integrations, and its grids are read back to check how they are linked. The DSM,
 * EMSS and SAP config controllers save settings and read them back. The DSM and EPM URL tests
 * check which address schemes are refused. The last EPM test deletes an API key and reads the
 * config again.
 */
using System;
using System.Linq;
using BrideRa.Integration.Adapter.Configuration;
using DataLayer;
using DataLayer.Security.APIKeys;
using SaaS.Tests.Records;
using SaaS.WebUI.ServiceAPI.DSM;
using SaaS.WebUI.ServiceAPI.EMSS;
using SaaS.WebUI.ServiceAPI.EPM;
using SaaS.WebUI.ServiceAPI.SAP;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class IntegrationSettingsTests
	{
		[Fact]
		public void SavedDsmSettingsAreReadBackAndMoveTheDsmConnectionsToTheNewAddress()
		{
			var session = RecordSession.Admin();
			// A six-character random suffix gives this run's common connection its own name in the
			// shared tenant database.
			string commonId = IntegrationController.createCommonConnection("DSM Software " + Guid.NewGuid().ToString("N").Substring(0, 6), "DSM software list", "ExternalBO", "<r/>", session);
			// The service starts at an old address on loopback port 1. The DSM save below is
			// expected to move it.
			string serviceId = IntegrationController.createCommonService(commonId, new CommonServiceInfo { Name = "DSM WS", Address = "http://127.0.0.1:1/old.asmx" }, session);
			// Passing commonId links this WebService connection to the common connection, and
			// through it to the service created above.
			string connectionId = IntegrationController.createConnection("DSM Software", "WebService", null, null, null, null, false, "{}", 1, "", commonId, session);
			IntegrationController.createIntegration(connectionId, "[]", "100", "0", "{}", "DSM Software", 1, session);

			// Saving twice shows that the second save's values replace the first: the response and
			// the grid both show port 2 and user dsm2.
			DSMConfigController.SaveDSMConfig(new DSMConfiguration { DSMWebServiceAddress = "http://127.0.0.1:1/dsm.asmx", DSMUserID = "dsm1", DSMPassword = "pw" }, session);
			DSMConfigController.SaveDSMConfig(new DSMConfiguration { DSMWebServiceAddress = "http://127.0.0.1:2/dsm.asmx", DSMUserID = "dsm2", DSMPassword = "pw" }, session);

			var response = DSMConfigController.GetDSMIntegrationConfig(session);
			Assert.True(response.NewConfigTableExist);
			Assert.Equal("http://127.0.0.1:2/dsm.asmx", response.DsmConfig.DSMWebServiceAddress);
			Assert.Equal("dsm2", response.DsmConfig.DSMUserID);
			// Single fails when the grid holds no row, or more than one row, for this service. It
			// pins down that the service appears exactly once.
			var grid = IntegrationController.getCommonConnectionGrid(session).Single(c => c.ServiceId == serviceId);
			Assert.Equal("http://127.0.0.1:2/dsm.asmx", grid.ServiceAddress);
		}

		[Fact]
		public void TheCommonConnectionGridShowsARequestWithoutIntegrationAndAConnectionWithoutService()
		{
			var session = RecordSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			// The request common connection is given null where the ExternalBO ones get "<r/>".
			string requestId = IntegrationController.createCommonConnection("Ticket request " + tag, "Ticket request", "Request", null, session);
			// IsRequest marks this service as the request service of its common connection.
			string serviceId = IntegrationController.createCommonService(requestId, new CommonServiceInfo { Name = "Ticket WS", Address = "http://127.0.0.1:1/ticket", IsRequest = true }, session);
			string emptyId = IntegrationController.createCommonConnection("Asset list " + tag, "Asset list", "ExternalBO", "<r/>", session);

			var grid = IntegrationController.getCommonConnectionGrid(session);
			// The request row shows its service and counts as active, although no integration was
			// created for it.
			var request = grid.Single(c => c.RecId == requestId);
			Assert.Equal(serviceId, request.ServiceId);
			Assert.True(request.IsActive);
			// A common connection with no service underneath has HasChild false.
			Assert.False(grid.Single(c => c.RecId == emptyId).HasChild);
		}

		[Fact]
		public void EmssAndSapSettingsAreSavedInTheTenantDatabase()
		{
			var session = RecordSession.Admin();
			EMSSConfigController.SaveEMSSConfig(new EMSSConfiguration { EMSSWebServiceURL = "http://emss.local/Integration", EMSSWebServiceUserName = "emss", EMSSWebServicePassword = "pw" }, session);
			SAPConfigController.SaveSAPConfig(new SAPConfiguration { SAPGuid = "SOLMAN01", SAPWSDLAddress = "http://solman.local/ict?wsdl", ClosedIncidentStatus = "Closed" }, session);

			// Each setting is read back through the controller's own getter, so save and load must
			// agree on where the values are stored.
			Assert.Equal("emss", EMSSConfigController.GetEMSSConfig(session).EMSSWebServiceUserName);
			var sap = SAPConfigController.GetSAPConfiguration(session);
			Assert.Equal("SOLMAN01", sap.SAPGuid);
			Assert.Equal("Closed", sap.ClosedIncidentStatus);
		}

		[Fact]
		public void AnEmptyDsmAddressIsRefusedByTheConnectionTest()
		{
			// An empty address fails the test outright. A non-http scheme fails with a message
			// naming the allowed schemes.
			Assert.False(DSMConfigController.TestUrlConnection("").success);
			Assert.Contains("only http and https", DSMConfigController.TestUrlConnection("ftp://127.0.0.1/dsm").message);
		}

		[Fact]
		public void AnFtpEpmAddressIsRefusedByTheConnectionTest()
		{
			Assert.Contains("only http and https", EPMConfigController.TestUrlConnection("ftp://127.0.0.1/epm").message);
		}

		[Fact]
		public void TheEpmKeyMadeAfterTheFirstIsDeletedIsANewKey()
		{
			var session = RecordSession.Admin();
			// APIKeyList[0][0] is the first entry's first element, passed to DeleteAPIKey as the
			// key to delete.
			string first = EPMConfigController.GetEPMIntegrationConfig(session).APIKeyList[0][0];
			APIKeysManagement.DeleteAPIKey(first, session);
			// Holds only if the config read after the deletion answers a different first key than
			// the one deleted.
			Assert.NotEqual(first, EPMConfigController.GetEPMIntegrationConfig(session).APIKeyList[0][0]);
		}

		[Fact]
		public void TheConnectionGridShowsEachConnectionWithItsIntegrations()
		{
			var session = RecordSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			// Both connections pass "files" plus a second value. The grid's Server column joins
			// the two with "<br>", as the last assertion shows for "cmdb".
			string withIntegration = IntegrationController.createConnection("HR " + tag, typeof(FileAdapterConnectionDef).FullName, "files", "hr", null, null, false, "{}", 1, null, session);
			string without = IntegrationController.createConnection("Assets " + tag, typeof(FileAdapterConnectionDef).FullName, "files", "cmdb", null, null, false, "{}", 1, null, session);
			// Only the HR connection gets an integration. Its grid row then carries that
			// integration's name.
			IntegrationController.createIntegration(withIntegration, "[]", "100", "0", "{}", "HR import " + tag, 1, session);

			var grid = IntegrationController.getConnectionGrid(session);
			Assert.Equal("HR import " + tag, grid.Single(c => c.RecId == withIntegration).IntegrationName);
			Assert.Equal("files<br>cmdb", grid.Single(c => c.RecId == without).Server);
		}
	}
}
