/*
 * Exercises integration code against the tenant database and local HTTP endpoints. Vendor orders
 * are built from a request's purchase order details and its delivery address. Neurons tokens are
 * stored encrypted in a ClientRegistration row and renewed through an HttpListener that plays the
 * token endpoint. Patch deployments are read back through PatchIntegrationHandler, a saved GitHub
 * configuration turns its repository Connected, and a dynamic proxy is built from an ASMX
 * service's WSDL. Tests that change shared rows (PurchaseOrder, ServiceReq, ClientRegistration)
 * put them back in finally blocks, so the seeded state is there for the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BrideRa.Integration.Adapter.Manager;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;
using CentralConfig.Contract;
using DataLayer;
using ExternalIntegrationManager;
using SaaS.Tests.Admin;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Service.Common;
using ServiceManager.ServiceManagerCache.ManagerCacheProvider;
using Xunit;

namespace SaaS.Tests.Integrations
{
	/// <summary>Vendor orders (api/rest/VendorIntegrations), the Neurons token manager, patch deployments and GitHub channel configurations.</summary>
	public class VendorIntegrationTests
	{
		/// <summary>
		/// RecId of the ClientRegistration row whose URL, JWT and RefreshToken columns the token
		/// and patch tests overwrite and then reset.
		/// </summary>
		private const string RegistrationId = "38E0000000000000000000000000E001";

		/// <summary>
		/// Turns the EnableVendorIntegration feature on for the session's user before the handler
		/// is built, so every vendor call below runs with the feature set. Each handler also gets
		/// its own fresh LogId.
		/// </summary>
		private static VendorIntegrationHandler Vendor(ISessionContext session)
		{
			ServiceFactory.GetService<IConfigServiceAPI>().SetFeatureUserSetting(session.ApplicationID(), session.LoginID(), "EnableVendorIntegration", true);
			var handler = new VendorIntegrationHandler { SessionContext = session };
			handler.LogProperties["LogId"] = Guid.NewGuid().ToString();
			return handler;
		}

		/// <summary>
		/// Runs one SQL statement on a new connection and returns the first column of the first row
		/// as a string. Updates go through it too, and their result is ignored. Convert.ToString
		/// turns a null or DBNull result into an empty string.
		/// </summary>
		private static string Scalar(ISessionContext session, string sql)
		{
			using (var connection = new Connection(session))
			using (var command = connection.CreateCommand())
			{
				command.CommandText = sql;
				connection.Open();
				return Convert.ToString(command.ExecuteScalar());
			}
		}

		[Fact]
		public async Task AnOrderForARequestWithoutDeliveryAddressIsRefusedNamingTheEmptyFields()
		{
			// REQ-38002 has no delivery address, so the refusal lists each empty address field,
			// comma separated, in a fixed order.
			var status = await Vendor(AdminSession.Admin()).PlaceOrderwithVendor("REQ-38002");
			Assert.False(status.IsSuccess);
			Assert.Equal("Address Line1 is empty,City is empty,State is empty,Country is empty,PostalCode is empty", status.message);
		}

		[Fact]
		public void TheOrderLinesTakeTheDeliveryAddressOfTheirRequest()
		{
			var handler = Vendor(AdminSession.Admin());
			// GetPODetails reads the request's purchase order details, and GetVendorOrderDBModels
			// turns them into one line per item. Each line carries the request's delivery address
			// and the requester's name.
			var lines = handler.GetVendorOrderDBModels(handler.GetPODetails("REQ-38001"));
			Assert.Equal(2, lines.Count);
			Assert.All(lines, l => Assert.Equal("12 Harbour Road|Floor 3|Hamburg|HH|20457|DE|User One", string.Join("|", l.AddressLine1, l.Street, l.City, l.State, l.PostalCode, l.Country, l.FirstName + " " + l.LastName)));
			Assert.Equal("CDW-7440,CDW-WD19S", lines[0].PartNumber + "," + lines[1].PartNumber);
		}

		[Fact]
		public void TheLinesOfTheOrderSentToTheVendorAreNumberedInTurn()
		{
			var handler = Vendor(AdminSession.Admin());
			// The customer id comes from the token request DTO. Line numbers start at 1 and follow
			// the order of the database models, so CDW-7440 gets 1 and CDW-WD19S gets 2.
			var order = handler.GetVendorRequestData(handler.GetVendorOrderDBModels(handler.GetPODetails("REQ-38001")), new VendorTokenRequestDTO { CustomerId = "C-38001" });
			Assert.Equal("1:CDW-7440,2:CDW-WD19S", string.Join(",", order.OrderLines.Select(l => l.LineNumber + ":" + l.CDWPartNumber)));
		}

		[Fact]
		public void AnOrderedRequestIsLinkedToItsPurchaseOrderAndTheRequisitionIsOnOrder()
		{
			var session = AdminSession.Admin();
			var handler = Vendor(session);
			try
			{
				// Links service request 38002 to PO-38002, then sets the purchase order's status
				// through the request number. The asserts read both columns straight from the
				// tables.
				handler.UpdatePurchaseOrderAndServiceRequestLink("PO-38002", "38002");
				handler.UpdatePurchaseOrderStatus("REQ-38002", "On Order");
				Assert.Equal("38C0000000000000000000000000C002", Scalar(session, "select PurchaseOrderLink_RecID from ServiceReq where ServiceReqNumber = 38002"));
				Assert.Equal("On Order", Scalar(session, "select Status from PurchaseOrder where PONumber = 'PO-38002'"));
			}
			finally
			{
				// Restores the seeded Approved status and the empty link even when an assert
				// fails, so the test can run again.
				Scalar(session, "update PurchaseOrder set Status = 'Approved' where PONumber = 'PO-38002'");
				Scalar(session, "update ServiceReq set PurchaseOrderLink_RecID = null where ServiceReqNumber = 38002");
			}
		}

		private static string Jwt(string id)
		{
			// The payload is the base64 of a JSON with the given subject and an expiry one hour
			// from now, with the '=' padding trimmed. The header and signature segments are fixed
			// text. The expires_in range of 3500 to 3600 asserted below is for a token made here.
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + id + "\",\"exp\":" + DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() + "}")).TrimEnd('=');
			return "eyJhbGciOiJub25lIn0." + payload + ".sig";
		}

		[Fact]
		public async Task StoredNeuronsTokensAreDecryptedAndRenewedWithTheRefreshToken()
		{
			var session = AdminSession.Admin();
			var listener = new HttpListener();
			// A random port from 20000 to 29999 on the loopback address. The prefix ends in a
			// slash, as HttpListener requires.
			string prefix = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/NeuronsTest/";
			listener.Prefixes.Add(prefix);
			listener.Start();
			string renewed = Jwt("second");
			// Serves a single request, because GetContext is called once. A refresh grant for r-1
			// from client ism-onprem gets a new access token and refresh token r-2; any other form
			// gets an invalid_grant error.
			var server = Task.Run(() =>
			{
				var context = listener.GetContext();
				string form = new StreamReader(context.Request.InputStream).ReadToEnd();
				string answer = form.Contains("grant_type=refresh_token") && form.Contains("refresh_token=r-1") && form.Contains("client_id=ism-onprem")
					? "{\"access_token\":\"" + renewed + "\",\"refresh_token\":\"r-2\",\"expires_in\":3600}" : "{\"error\":\"invalid_grant\"}";
				byte[] bytes = Encoding.UTF8.GetBytes(answer);
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			});
			// The current URL is kept so the finally block can write it back. The row is then
			// pointed at the listener's connect/token path.
			string before = Scalar(session, "select ClientRegistrationUrl from ClientRegistration where RecId = '" + RegistrationId + "'");
			Scalar(session, "update ClientRegistration set ClientRegistrationUrl = '" + prefix + "connect/token' where RecId = '" + RegistrationId + "'");
			try
			{
				var manager = TokenRequestManagerBase.GetInstance(session.ApplicationID());
				string first = Jwt("first");
				// Stores the token pair for the registration. The JWT column must then differ from
				// the plain token, which shows that it is not kept in clear.
				manager.UpdateTokenDataToEncrypted(new NeuronsAccessTokenResponse { access_token = first, refresh_token = "r-1" }, RegistrationId);
				Assert.NotEqual(first, Scalar(session, "select JWT from ClientRegistration where RecId = '" + RegistrationId + "'"));

				// With the second argument true and the third false, the stored pair comes back
				// decrypted and unchanged.
				var stored = await manager.GetAccessTokenAsync(session.ApplicationID(), true, false);
				Assert.Equal(first + "|r-1", stored.access_token + "|" + stored.refresh_token);
				Assert.InRange(stored.expires_in, 3500, 3600);

				// With the third argument true, the manager posts the refresh token to the
				// listener and returns the renewed pair. The next call, with both arguments false,
				// returns the renewed access token, so the renewal was stored.
				var renewal = await manager.GetAccessTokenAsync(session.ApplicationID(), true, true);
				Assert.Equal(renewed + "|r-2", renewal.access_token + "|" + renewal.refresh_token);
				Assert.Equal(renewed, (await manager.GetAccessTokenAsync(session.ApplicationID(), false, false)).access_token);
			}
			finally
			{
				// Puts back the saved URL and clears both token columns even on failure, so the
				// patch test and later runs start without stored tokens.
				Scalar(session, "update ClientRegistration set ClientRegistrationUrl = '" + before + "', JWT = null, RefreshToken = null where RecId = '" + RegistrationId + "'");
				listener.Stop();
			}
			// Checked after the listener stops. A task that ended with an exception also counts as
			// completed.
			Assert.True(server.IsCompleted);
		}

		[Fact]
		public async Task AMachinesPatchDeploymentsAreReadFromTheLandscapesPatchApiWithTheStoredToken()
		{
			var session = AdminSession.Admin();
			// Starts the local patch module that the deployment is posted to, through its Prefix
			// URL.
			PatchManagementStandIn.PatchManagementModule.Start();
			// A random machine name keeps deployments from earlier runs out of the result.
			string machine = "PC-" + Guid.NewGuid().ToString("N").Substring(0, 8), jwt = Jwt("patch");
			// The bearer token sent with the posted deployment is the same one stored for the
			// registration. GetPatchDeployment reads that stored token to call the patch API.
			TokenRequestManagerBase.GetInstance(session.ApplicationID()).UpdateTokenDataToEncrypted(new NeuronsAccessTokenResponse { access_token = jwt, refresh_token = "r-p" }, RegistrationId);
			try
			{
				using (var client = new System.Net.Http.HttpClient())
				{
					client.DefaultRequestHeaders.Add("Authorization", "Bearer " + jwt);
					await client.PostAsync(PatchManagementStandIn.PatchManagementModule.Prefix + "patch/machines/" + machine + "/deployments",
						new System.Net.Http.StringContent("{\"patchId\":\"P-4711\",\"patchName\":\"KB5034441\",\"deploymentStatus\":\"Installed\"}"));
				}
				var deployments = await new PatchIntegrationHandler().GetPatchDeployment(machine, session, new System.Threading.CancellationTokenSource());
				var deployment = Assert.Single(deployments);
				Assert.Equal("P-4711|KB5034441|Installed|" + machine + "|OK", string.Join("|", deployment.PatchId, deployment.PatchName, deployment.DeploymentStatus, deployment.MachineName, deployment.StatusCode));
				Assert.Equal(16, deployment.DeploymentId.Length);
				// A machine with no deployments still yields a single entry, with a null PatchId,
				// not an empty list.
				Assert.Null(Assert.Single(await new PatchIntegrationHandler().GetPatchDeployment(machine + "-none", session, new System.Threading.CancellationTokenSource())).PatchId);
			}
			finally
			{
				Scalar(session, "update ClientRegistration set JWT = null, RefreshToken = null where RecId = '" + RegistrationId + "'");
			}
		}

		[Fact]
		public void AGitHubRepositoryIsConnectedOnceItsConfigurationIsSaved()
		{
			var session = AdminSession.Admin();
			// A fresh repository name each run keeps earlier saved configurations from making it
			// Connected up front.
			string name = "repo-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var credentials = new Dictionary<string, string> { { "repositoryOwner", "acme" }, { "repositoryName", name } };
			var service = new ExternalIntegrationService(session, CacheProvider.ExternalIntegrationCacheProvider(session.ApplicationID()), null);
			Assert.Equal("NotConnected", (string)service.GetExternalAccountConfigurationData(credentials).connectionStatus);

			var dto = new ExternalIntegrationDTO { SubAccount = "acme", GitHubRepository = new GitHubRepository { Owner = "acme", Name = name } };
			// After the save, the configuration read back must show Connected and carry the same
			// configId as the DTO's ConfigId.
			new ExternalIntegrationHandler().SaveGitHubConfigurations(session, dto);
			dynamic data = service.GetExternalAccountConfigurationData(credentials);
			Assert.Equal("Connected", (string)data.connectionStatus);
			Assert.Equal(dto.ConfigId, (string)data.configId);
		}

		[Fact]
		public void AWebServiceIsExploredFromItsWsdl()
		{
			// The WSDL is produced in memory by reflecting the CacheControl service class. The URL
			// is only written into the description, and the WSDL text itself is handed to the
			// factory.
			var reflector = new System.Web.Services.Description.ServiceDescriptionReflector();
			reflector.Reflect(typeof(SaaS.WebUI.Services.CacheControl), "http://127.0.0.1:1/services/cachecontrol.asmx");
			var wsdl = new StringWriter();
			reflector.ServiceDescriptions[0].Write(wsdl);
			// Builds an ASMX proxy with the Builder binding type from the WSDL text passed in.
			var proxy = BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.GetProxyGeneratorType("http://127.0.0.1:1/services/cachecontrol.asmx?wsdl", null, wsdl.ToString(),
				BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.WebserviceType.ASMX, null, BrideRa.Integration.DynamicWebService.BindingType.Builder);
			// The proxy must expose CacheControl as its single service, with
			// ResetRuntimeCacheByKey taking one parameter named keys. Any other service name
			// throws ArgumentException.
			Assert.Equal(new[] { "CacheControl" }, proxy.GetServiceNames());
			Assert.Contains("ResetRuntimeCacheByKey", System.Linq.Enumerable.Select(proxy.EnumerateServiceMethods("CacheControl"), m => m.Name));
			Assert.Equal("keys", Assert.Single(proxy.GetMethodParamsInfo(proxy.GetAssemblyInstance("CacheControl"), "ResetRuntimeCacheByKey")).Name);
			Assert.Throws<ArgumentException>(() => proxy.EnumerateServiceMethods("NoSuchService"));
		}
	}
}
