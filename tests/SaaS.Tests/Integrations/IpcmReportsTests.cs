using System.Linq;
using AzureServiceBusStandIn;
using Newtonsoft.Json.Linq;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	// IPCMService's certificates, WiFi settings and the contract sync to SpendIntelligence's service bus queue (48-ipcm2.sql)
	public class IpcmReportsTests
	{
		/// <summary>
		/// The key from AuthenticateUserWithBuildVersion is replaced by the one
		/// SetRoleForUserSession returns. Only the returned key carries the chosen role, so callers
		/// must use the out value.
		/// </summary>
		private static IPCMServiceController SignIn(out string key)
		{
			// the start's farm management (Global.Application_Start)
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var controller = new IPCMServiceController(AdminSession.Admin());
			key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			key = controller.SetRoleForUserSession(key, "localhost", "Admin");
			return controller;
		}

		[Fact]
		public void CertificatesAndWiFiNetworksAreReadFromTheTenant()
		{
			var controller = SignIn(out string key);
			var certificate = controller.GetCertificateData(key, "localhost", "MobileMdm");
			// Packing the values into object arrays checks category, file name, expiry year and
			// the 4-byte certificate length in one assertion.
			Assert.Equal(new object[] { "Device", "mobilemdm.pfx", 2028, 4 }, new object[] { certificate.CertificateCategory, certificate.Certificate_FileName, certificate.CertificateExpirationDate.Year, certificate.Certificate.Length });
			// An unknown certificate name answers null instead of throwing.
			Assert.Null(controller.GetCertificateData(key, "localhost", "NoSuchCertificate"));

			// WiFi settings are looked up per record ID. This one has two networks in the asserted
			// order, and the next has one.
			Assert.Equal(new[] { "Guests:WPA", "Office:WPA2" }, controller.GetWiFiConfiguration(key, "localhost", "480000000000000000000000000000B1").Select(w => w.NetworkName + ":" + w.Encryption));
			Assert.Equal(new[] { "Lab" }, controller.GetWiFiConfiguration(key, "localhost", "480000000000000000000000000000B2").Select(w => w.NetworkName));
		}

		[Fact]
		public void OnlyTheReportManagerUnlocksASavedReport()
		{
			var controller = SignIn(out string key);
			const string report = "480000000000000000000000000000F1";
			// With only the Admin role, unlocking the report throws.
			Assert.ThrowsAny<System.Exception>(() => controller.UnlockReport(key, "localhost", "ContractRenewals", report));

			// the session takes the Report Manager role as the data layer changes it (the farm gives that role only with a licence, which the stand-in refuses)
			var info = global::DataLayer.SessionInfo.Get("localhost", key.Split('#')[1]);
			// The second '#'-separated part of the key is the session ID. ChangeRole is followed
			// by ClearCache so the next lookup reads the changed role, and GetSessionKey gives a
			// key that carries it.
			info.ChangeRole("ReportManager", false);
			global::DataLayer.SessionInfo.ClearCache("localhost", info.SessionId);
			key = info.GetSessionKey().ToString();
			Assert.Equal(report, controller.UnlockReport(key, "localhost", "ContractRenewals", report));
			using (var connection = new global::DataLayer.Connection(AdminSession.Admin()))
			using (var command = connection.CreateCommand())
			{
				// Reads islocked straight from the table, so the unlock must be stored and not
				// only answered.
				command.CommandText = "SELECT islocked FROM frs_def_reports WHERE id = '" + report + "'";
				connection.Open();
				// ExecuteScalar answers an object, so false is compared as a boxed bool; a stored
				// 0 of another type would not be equal.
				Assert.Equal(false, command.ExecuteScalar());
			}
			// The report name must match the report, so even the Report Manager is refused under
			// another name.
			Assert.ThrowsAny<System.Exception>(() => controller.UnlockReport(key, "localhost", "OtherName", report));
		}

		[Fact]
		public void ContractSyncSendsTheContractsAndTheirLineItemsToTheQueue()
		{
			var controller = SignIn(out string key);
			// ReceiveAll drains the queue, discarding messages left from earlier calls so they
			// cannot enter the assertions below.
			ServiceBusQueues.ReceiveAll(IPCMServiceController.SpendIntelligenceQueue);

			controller.SendFullLoadContractDataToSB(key, "localhost", null, "FullLoad", AdminSession.Admin());
			var messages = ServiceBusQueues.ReceiveAll(IPCMServiceController.SpendIntelligenceQueue).Select(JObject.Parse).ToList();
			// Expects the contract message, then its line item. Vendor falls back to
			// SoftwareManufacturer when the Fields object has no Vendor.
			Assert.Equal(new[] { "CI#Contract:480000000000000000000000000000D1:Contoso", "ContractLineItem#:480000000000000000000000000000E1:Contoso" },
				messages.Select(m => m["ObjectType"] + ":" + m["Fields"]["RecId"] + ":" + (m["Fields"]["Vendor"] ?? m["Fields"]["SoftwareManufacturer"])));
			// Money fields arrive as an object whose Value holds the amount.
			Assert.Equal(3000m, (decimal)messages[1]["Fields"]["InitialTotalCost"]["Value"]);

			// a deleted contract is sent by its RecId alone
			controller.SendContractDataToSB(key, "localhost", "48000000000000000000000000000DEL", "Delete", AdminSession.Admin());
			// Single requires the delete to produce exactly one message.
			var deleted = JObject.Parse(ServiceBusQueues.ReceiveAll(IPCMServiceController.SpendIntelligenceQueue).Single());
			Assert.Equal(new object[] { "Delete", "48000000000000000000000000000DEL", null }, new object[] { (string)deleted["OperationType"], (string)deleted["Fields"]["RecId"], (string)deleted["Fields"]["Vendor"] });
		}
	}
}
