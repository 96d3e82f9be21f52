/*
 * Drives ObjectData.svc in process by building the WCF request its one operation would receive.
 * The request carries an HTTP method, a target URI, a Basic "SessionKey:<key>" header and a JSON
 * body, and the operation runs against App.config. Get installs the farm management, the current
 * HttpContext, the OperationContext and the configuration system. It calls
 * ProcessRequestForMessage, then returns the response status and the decoded JSON, and it restores
 * the contexts and the configuration system afterwards. Tests sign in, call SetRole to get an
 * Admin session key and use that key in the following OData reads and writes. Incidents are tagged
 * with a random mark and deleted by it at the end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Hosting
{
	/// <summary>OData requests of ObjectData.svc as the data-service host hands them to ObjectData and its providers.</summary>
	public class ObjectDataServiceTests
	{
		/// <summary>
		/// A one-operation contract, used only so a channel exists from which an OperationContext
		/// can be built.
		/// </summary>
		[ServiceContract]
		public interface IHost
		{
			[OperationContract]
			void Get();
		}

		// a GET (or another method with a JSON body) of ObjectData.svc/<path> with Basic SessionKey:<key>, as the host's one operation
		// receives it in the web application (whose configuration is here App.config; a request outside the host would read web.config's of no application)
		private static (int Status, Dictionary<string, object> Answer) Get(string path, string key, string method = "GET", string json = "")
		{
			// Installs the farm server implementation through its non-public constructor, so
			// session keys are validated by the farm.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// A client configuration system reads the test host's App.config, which stands for the
			// web application's configuration during the call.
			var application = (IInternalConfigSystem)Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
			HttpContext.Current = SystemWebContext.Create("http://localhost/ServiceAPI/ObjectData.svc", "", new StringWriter());
			var message = Message.CreateMessage(MessageVersion.None, method);
			// The OData path and query are taken from the message's To URI.
			message.Headers.To = new Uri("http://localhost/ServiceAPI/ObjectData.svc/" + path);
			var request = new HttpRequestMessageProperty { Method = method };
			// The header's value is Base64 of UTF-8 "SessionKey:" plus the key.
			request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("SessionKey:" + key));
			message.Properties[HttpRequestMessageProperty.Name] = request;
			var operation = new OperationContext((IContextChannel)new ChannelFactory<IHost>(new CustomBinding(new HttpTransportBindingElement()), new EndpointAddress("http://127.0.0.1:1/")).CreateChannel());
			// IncomingMessage has no public setter, so it is set through reflection so the
			// operation sees this message.
			typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(operation, message);
			OperationContext.Current = operation;
			var change = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic);
			// ChangeConfigurationSystem returns the system it replaced, and the finally block puts
			// that one back.
			object web = change.Invoke(null, new object[] { application });
			try
			{
				// the host's operation (IRequestHandler.ProcessRequestForMessage) answers the body as a stream
				var body = (Stream)typeof(ObjectData).GetMethod("ProcessRequestForMessage").Invoke(new ObjectData(), new object[] { new MemoryStream(Encoding.UTF8.GetBytes(json)) });
				// The status is read from WebOperationContext after the call; the body must be a
				// JSON object.
				return ((int)WebOperationContext.Current.OutgoingResponse.StatusCode, (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new StreamReader(body).ReadToEnd()));
			}
			finally
			{
				change.Invoke(null, new[] { web });
				OperationContext.Current = null;
				HttpContext.Current = null;
			}
		}

		/// <summary>
		/// Signs Admin in through the configuration service and returns a fresh session key, with
		/// no role chosen yet.
		/// </summary>
		private static string SignIn()
		{
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			return CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
		}

		/// <summary>
		/// Responses wrap their payload in a "d" object.
		/// </summary>
		private static Dictionary<string, object> D(Dictionary<string, object> answer) => (Dictionary<string, object>)answer["d"];

		[Fact]
		public void ASessionSetToTheAdminRoleReadsTheIncidentsTheFilterNamesInOrder()
		{
			string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
			var controller = new IPCMServiceController(AdminSession.Admin());
			// This key, set to the Admin role, is used only to create the test incidents.
			string ipcmKey = controller.SetRoleForUserSession(SignIn(), "localhost", "Admin");
			foreach (var subject in new[] { "Badge reader offline " + mark, "VPN drops " + mark, "Mouse lost " + mark })
			{
				controller.CreateObject(ipcmKey, "localhost", new ObjectCommandData
				{
					ObjectType = "Incident#",
					Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Subject", Value = subject }, new ObjectCommandDataFieldValue { Name = "Status", Value = "Logged" } }
				});
			}
			try
			{
				var role = Get("SetRole?roleName='Admin'", SignIn());
				string key = (string)D(role.Answer)["SessionKey"];
				// The filter matches two of the three incidents, and "Subject desc" puts "VPN
				// drops" before "Badge reader offline".
				var read = Get("Incident__?$filter=Subject eq 'VPN drops " + mark + "' or Subject eq 'Badge reader offline " + mark + "'&$orderby=Subject desc&$top=5", key);

				Assert.Equal(200, role.Status);
				// The key that SetRole returns is a session of its own, which the farm reports
				// with the Admin role.
				Assert.Equal("Admin", SaaS.WebUI.Management.ManagementInstance.ValidateSession(key, false).KeyInfo.Role);
				Assert.Equal(200, read.Status);
				Assert.Equal(new[] { "VPN drops " + mark, "Badge reader offline " + mark },
					((object[])D(read.Answer)["results"]).Cast<Dictionary<string, object>>().Select(r => (string)r["Subject"]).ToArray());
			}
			finally
			{
				using (var connection = new Connection(AdminSession.Admin()))
				using (var command = connection.CreateCommand())
				{
					// Every subject ends with the mark, so this removes exactly this test's
					// incidents.
					command.CommandText = "delete from Incident where Subject like '%" + mark + "'";
					connection.Open();
					command.ExecuteNonQuery();
				}
			}
		}

		private static void DeleteIncidents(string mark)
		{
			using (var connection = new Connection(AdminSession.Admin()))
			using (var command = connection.CreateCommand())
			{
				command.CommandText = "delete from Incident where Subject like '%" + mark + "'";
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void APostToTheIncidentSetCreatesTheIncidentUnderTheRecordIdTheDataLayerGaveIt()
		{
			string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
			string key = (string)D(Get("SetRole?roleName='Admin'", SignIn()).Answer)["SessionKey"];
			try
			{
				// A POST to the entity set creates the incident from the JSON body and answers 201
				// with the new record.
				var created = Get("Incident__", key, "POST", "{\"Subject\":\"Toner empty " + mark + "\",\"Status\":\"Logged\"}");
				string recId = (string)D(created.Answer)["RecId"];
				var read = Get("Incident__('" + recId + "')", key);

				Assert.Equal(201, created.Status);
				// The returned RecId must not contain "(new", so it can be used as a key in the
				// read that follows.
				Assert.DoesNotContain("(new", recId);
				Assert.Equal("Toner empty " + mark, (string)D(read.Answer)["Subject"]);
				Assert.Equal("Logged", (string)D(read.Answer)["Status"]);
			}
			finally
			{
				DeleteIncidents(mark);
			}
		}

		[Fact]
		public void StringFunctionsAndAnIncidentNumberFilterTheIncidents()
		{
			string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
			string key = (string)D(Get("SetRole?roleName='Admin'", SignIn()).Answer)["SessionKey"];
			try
			{
				// Each incident is created, then read again by its RecId to get the
				// IncidentNumber, which the POST answer alone does not give.
				var numbers = new[] { "Scanner offline " + mark, "Screen flickers " + mark, "Mouse lost " + mark }
					.Select(subject => Convert.ToInt32(D(Get("Incident__('" + D(Get("Incident__", key, "POST", "{\"Subject\":\"" + subject + "\",\"Status\":\"Logged\"}").Answer)["RecId"] + "')", key).Answer)["IncidentNumber"])).ToArray();
				// Scanner offline has numbers[0] itself and fails "gt", and Mouse lost fails
				// startswith 'Sc', so only Screen flickers remains.
				var read = Get("Incident__?$filter=substringof('" + mark + "',Subject) and startswith(Subject,'Sc') and IncidentNumber gt " + numbers[0] + "&$orderby=Subject", key);
				var ends = Get("Incident__?$filter=endswith(Subject,'lost " + mark + "')", key);

				Assert.Equal(200, read.Status);
				Assert.Equal(new[] { "Screen flickers " + mark }, ((object[])D(read.Answer)["results"]).Cast<Dictionary<string, object>>().Select(r => (string)r["Subject"]).ToArray());
				Assert.Equal(new[] { "Mouse lost " + mark }, ((object[])D(ends.Answer)["results"]).Cast<Dictionary<string, object>>().Select(r => (string)r["Subject"]).ToArray());
			}
			finally
			{
				DeleteIncidents(mark);
			}
		}

		[Fact]
		public void SetRoleRefusesARoleTheUserHasNotWithForbidden()
		{
			var refused = Get("SetRole?roleName='NoSuchRole'", SignIn());

			Assert.Equal(403, refused.Status);
			// A refused role answers 403, with the error code in error.message.value.
			Assert.Equal("InvalidRole", ((Dictionary<string, object>)((Dictionary<string, object>)refused.Answer["error"])["message"])["value"]);
		}
	}
}
