/*
 * Drives four server features against the test tenant through the program's own controllers and
 * services. The DSM test builds a System.Web request by hand: it puts the signed-in Admin's
 * session into the context items and points the AppDomain's application path at the web project,
 * then restores all of it in a finally block. The CSV import test creates a file connection,
 * uploads two rows, schedules the integration and runs the queued work before querying the
 * incidents it wrote. The bots test posts a bot to PatchManagementModule, stores a token for the
 * tenant and reads the bots and their inputs. Its finally block then clears that token's row.
 */
using System;
using System.Linq;
using System.Text;
using DataLayer;
using SaaS.WebUI.Services;
using SaaS.WebUI;
using SaaS.WebUI.DSMConfig.services;
using SaaS.WebUI.ServiceAPI.SAP;
using Xunit;

namespace SaaS.Tests.Integration
{
	/// <summary>The DSM configuration service, the SAP settings' status lists, the incident numbers of a CSV import and the Neurons bots, through the program's own code.</summary>
	public class DsmSapImportAndNeuronsBotTests
	{
		[Fact]
		public void TheAsmxHostsDsmConfigServiceAnswersAValidationListAndTheDsmComputersOfTheSignedInTenant()
		{
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			// Set per thread first, so that commands do not read their timeout from App.config,
			// which the hand-made System.Web context hides.
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			// as the signed-in Admin calls DSMConfig/services/DSMConfigService.asmx/GetValidationData: the host makes it with its parameterless constructor
			var context = SystemWebContext.Create("http://localhost/DSMConfig/services/DSMConfigService.asmx/GetValidationData", "", System.IO.TextWriter.Null);
			// These four items hold what a sign-in leaves on a request: a token, the Admin role
			// and user, and the AdminSession context that the service's queries run under.
			context.Items[ContextConst.SessionToken] = "token";
			context.Items[ContextConst.SessionRole] = "Admin";
			context.Items[ContextConst.SessionUser] = "Admin";
			context.Items[ContextConst.SessionContext] = session;
			// Walks up from the test binaries' folder to the first ancestor that holds
			// 001_SaaSWebUI, wherever the tests are built.
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			// System.Web reads .appPath and .appVPath as the application's physical and virtual
			// root, so the service sees the web project's src folder mounted at "/".
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			// Made current only just before the try, whose finally clears the context and both
			// path entries.
			System.Web.HttpContext.Current = context;
			try
			{
				var service = (DSMConfigService)Activator.CreateInstance(typeof(DSMConfigService));
				// Single() requires exactly one list for the Incident# Status field. Each data row
				// is an object array whose first element is the status value.
				var list = (global::DataLayer.ValidationListClientDataContainer)service.GetValidationData("Incident#", "Status").Single();
				Assert.Contains(list.Data.Cast<object[]>(), row => (string)row[0] == "Logged");
				// QueryCIComputer keeps to the CI types that DSM manages (Frs_def_dsm_citypes#: CI#Computer)
				var computers = service.QueryCIComputer(null, 1, 50, "").data.Cast<System.Collections.Generic.Dictionary<string, object>>().ToList();
				Assert.Contains(computers, c => (string)c["Name"] == "PC-0001");
				Assert.All(computers, c => Assert.Equal("Computer", c["CIType"]));
				// each with its org unit's name beside its own (PC-0001 is in the IT unit)
				Assert.Equal("IT", computers.Single(c => (string)c["Name"] == "PC-0001")["OrgUnit"]);
				// the DSM client's array conditions, as Mono's JSON hands them to the web method (ArrayList)
				var owned = new System.Collections.Generic.Dictionary<string, object> { ["Owners"] = new System.Collections.ArrayList { "User1" } };
				var usersComputers = service.QueryCIComputer(owned, 1, 50, "").data.Cast<System.Collections.Generic.Dictionary<string, object>>().ToList();
				Assert.Contains(usersComputers, c => (string)c["Name"] == "PC-0001");
				Assert.All(usersComputers, c => Assert.Equal("User1", c["Owner"]));
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				// Nulling the entries keeps later tests in the same AppDomain from taking the web
				// project as their application root.
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		[Fact]
		public void TheSapSettingsOfferTheIncidentStatusesForTheirThreeStatusFields()
		{
			var config = SAPConfigController.GetSAPIntegrationConfig(SaaS.Tests.Admin.AdminSession.Admin());

			foreach (var list in new[] { config.VerifySolutionStatusList, config.RejectSolutionStatusList, config.ClosedIncidentStatusList })
			{
				// Each entry of a status list is an array whose first element is the status value.
				// All three lists must offer both Logged and Closed.
				Assert.Contains(list, s => s[0] == "Logged");
				Assert.Contains(list, s => s[0] == "Closed");
			}
		}

		[Fact]
		public void ImportedIncidentsGetTheirIncidentNumbersFromTheCounter()
		{
			var session = SaaS.Tests.Records.RecordSession.Admin();
			// The tag ends every imported subject, so the final query picks out only this run's
			// incidents.
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			string connectionId = IntegrationController.createConnection("CSV " + tag, typeof(BrideRa.Integration.Adapter.Configuration.FileAdapterConnectionDef).FullName, null, null, null, null, false,
				"{\"Protocol\":\"upload\",\"FileType\":\"csv\"}", 1, null, session);
			IntegrationController.LockUploadFile(connectionId, session);
			// A Title header and two data rows, so exactly two incidents are expected.
			IntegrationController.SaveUploadFile(connectionId, Encoding.UTF8.GetBytes("Title\r\nToner low " + tag + "\r\nFan loud " + tag + "\r\n"), session, false);
			// The field map sends the CSV's Title column to the incident's Subject, and the
			// settings name Incident as the target object.
			string integrationId = IntegrationController.createIntegration(connectionId, "[{\"Key\":\"TargetObject\",\"Value\":\"Incident\"}]", "100", "0",
				"{\"SourceObjects\":[\"incidents.csv\"],\"FieldMapDefs\":[{\"TargetField\":\"Subject\",\"SourceValueDef\":{\"Value\":\"Title\"}}]}", "CSV " + tag, 1, session);
			// The run is queued under the file name and the connection's name. RunQueued on the
			// next line executes it with this session before the rows are read.
			IntegrationController.ScheduleNow(integrationId, session, "incidents.csv", "CSV " + tag, false);

			IntegrationHostStandIn.IntegrationServiceStandIn.RunQueued(session);

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Incident");
				query.AddFields("IncidentNumber");
				// The leading % matches subjects that end in the tag.
				query.AddWhere(r => r.tf["Subject"].Like("%" + tag));
				var numbers = query.Select(r => r.tf["IncidentNumber"].GetValue()).ToList();
				Assert.Equal(2, numbers.Count);
				// Both numbers must be present and positive and must differ, so each imported row
				// got its own counter value rather than an empty field.
				Assert.All(numbers, n => Assert.True(n != null && System.Convert.ToDecimal(n) > 0));
				Assert.NotEqual(numbers[0], numbers[1]);
			}
		}

		[Fact]
		public async System.Threading.Tasks.Task TheLandscapesNeuronsBotsAndABotsInputsAreReadWithTheStoredNeuronsToken()
		{
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			PatchManagementStandIn.PatchManagementModule.Start();
			string name = "Reset password " + Guid.NewGuid().ToString("N").Substring(0, 6);
			string botId;
			using (var client = new System.Net.Http.HttpClient())
			{
				client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "landscape");
				var posted = await client.PostAsync(PatchManagementStandIn.PatchManagementModule.Prefix + "bots",
					new System.Net.Http.StringContent("{\"Name\":\"" + name + "\",\"Inputs\":[{\"Name\":\"LoginId\"},{\"Name\":\"Mailbox\"}]}"));
				botId = (string)Newtonsoft.Json.Linq.JObject.Parse(await posted.Content.ReadAsStringAsync())["Id"];
			}
			// The claims JSON has an exp one hour ahead and is base64 encoded with its '=' padding
			// trimmed. The token joins three dot-separated segments.
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"bots\",\"exp\":" + DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() + "}")).TrimEnd('=');
			// Stores the access and refresh tokens for the tenant's application against this
			// registration RecId. The finally block clears the same row.
			BrideRa.Integration.Adapter.Manager.TokenRequestManagerBase.GetInstance(session.ApplicationID()).UpdateTokenDataToEncrypted(
				new BrideRa.Integration.Adapter.UnoServiceAccessToken.NeuronsAccessTokenResponse { access_token = "eyJhbGciOiJub25lIn0." + payload + ".sig", refresh_token = "r-bots" }, "38E0000000000000000000000000E001");
			try
			{
				var service = new SaaS.WebUI.RestAPI.Handlers.NeuronsBotsService();
				Assert.Contains(await service.GetBotsAsync(session), b => b.Id == botId && b.Name == name);
				Assert.Equal(new[] { "LoginId", "Mailbox" }, (await service.GetInputsAsync(session, botId)).Select(i => i.Name));
				// An id the module does not know must surface as
				// NeuronsBotsConfigurationException, with the 404 status in its message.
				var unknown = await Assert.ThrowsAsync<SaaS.WebUI.RestAPI.Exceptions.NeuronsBotsConfigurationException>(() => service.GetInputsAsync(session, "no-such-bot"));
				Assert.Contains("404", unknown.Message);
			}
			finally
			{
				using (var connection = new Connection(session))
				using (var command = connection.CreateCommand())
				{
					// Runs even when an assertion fails, so the stored token does not reach other
					// tests.
					command.CommandText = "update ClientRegistration set JWT = null, RefreshToken = null where RecId = '38E0000000000000000000000000E001'";
					connection.Open();
					command.ExecuteNonQuery();
				}
			}
		}
	}
}
