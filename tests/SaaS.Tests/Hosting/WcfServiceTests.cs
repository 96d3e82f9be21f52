using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Web;
using DataLayer;
using SaaS.Tests.Session;
using SaaS.WebUI;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.KnowledgeManagement.services;
using SaaS.WebUI.Management;
using SaaS.WebUI.ServiceAPI;
using Xunit;

namespace SaaS.Tests.Hosting
{
	/// <summary>
	/// The .svc services called as Mono's WCF calls them with WcfHttpContextBehavior: the request's HttpContext is
	/// HttpContext.Current for the call (session management, knowledge import).
	/// </summary>
	public class WcfServiceTests
	{
		static WcfServiceTests()
		{
			// the start's farm management (Global.Application_Start); a first sign-in reads the data layer's settings from
			// App.config, which a current System.Web context outside a server hides (SystemWebContext)
			ManagementInstance.SetImpl((IManagement)Activator.CreateInstance(typeof(ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			string key = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;
			ManagementInstance.ValidateSession(key, false);
			Assert.NotNull(SaaS.Localization.Infrastructure.LocalizationInstance.LanguageConfiguration);
		}

		// a call with a request as WcfHttpContextBehavior makes it current; its path is the application's root, as Mono reads
		// the settings of a deeper path from the web.config files of the folders above it, which it has none of outside a server
		private static T Call<T>(Func<T> call, string url = "http://localhost/KnowledgeManagement/services/KBUpload.svc")
		{
			Command.SetThreadLevelCommandTimeout(60); // else read from App.config at each command, which the System.Web context hides
			HttpContext.Current = SystemWebContext.Create(url, "", new StringWriter());
			try
			{
				return call();
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		[Fact]
		public void LoginAnswersTheRolesAndASessionKeyTheRoleIsSetOnAndAWrongPasswordHasNoKey()
		{
			var service = new SessionManagement();
			var request = new LoginRequest { Username = "Admin", Password = "Admin#1234", TenantID = "localhost" };

			var login = Call(() => service.LoginWithInvoke(request));
			var role = Call(() => service.SetRoleWithInvoke(new RoleRequest { SessionCookie = login.SessionCookie, Role = "Admin" }));
			request.Password = "wrong";
			var refused = Call(() => service.LoginWithInvoke(request));

			Assert.Equal(HttpAuthStatus.Ok, login.Status);
			Assert.Equal("Admin", login.Roles.Single().Name);
			Assert.True(string.IsNullOrEmpty(login.ConnectionString)); // no tenant connection string, nor its credentials
			Assert.Equal(HttpAuthStatus.Ok, role.Status);
			Assert.Equal(SessionKey.Parse(login.SessionCookie).SessionID, SessionKey.Parse(role.SessionCookie).SessionID);
			Assert.Equal("Admin", ManagementInstance.ValidateSession(role.SessionCookie, false).KeyInfo.Role);
			Assert.NotEqual(HttpAuthStatus.Ok, refused.Status);
			Assert.Null(refused.SessionCookie);
		}

		// the tenant is the request's host: at a host that is no tenant the configuration service answers TenantNotFound, which is no PasswordExpired
		[Fact]
		public void APIKeyLoginAnswersASessionOfTheKeysUserAndRefusesAnUnknownKeyAndAHostThatIsNoTenant()
		{
			const string key = "3C2B1A0F9E8D7C6B5A4938271605F4E3";
			TenantData.Replace("Bradalin_data_api_key", key, ("Description", "tests"), ("UserRecId", "9E0E23752DDDD4A29C087F402AB51E48"),
				("RoleRecId", "D149B850534BFFD441FCD63F40BD66F5"), ("GroupName", "Tests"), ("Activated", true));
			var service = new SessionManagement();

			var login = Call(() => service.APIKeyLoginWithInvoke(new APIKeyLoginRequest { APIKey = key }));
			var unknown = Call(() => service.APIKeyLoginWithInvoke(new APIKeyLoginRequest { APIKey = "FFFFFFFF9E8D7C6B5A4938271605F4E3" }));
			var otherHost = Call(() => service.APIKeyLoginWithInvoke(new APIKeyLoginRequest { APIKey = key }), "http://127.0.0.1/ServiceAPI/SessionManagement.svc");

			Assert.Equal(HttpAuthStatus.Ok, login.Status);
			Assert.Equal("Admin", login.Roles.Single().Name);
			Assert.Equal("Admin", ManagementInstance.ValidateSession(login.SessionCookie, false).LoginId);
			Assert.Equal(HttpAuthStatus.Unknown, unknown.Status);
			Assert.Null(unknown.SessionCookie);
			Assert.Equal(HttpAuthStatus.Unknown, otherHost.Status);
		}

		// SessionManagement's role sign-ins (Logon, SessionKey, SetRole, SessionKeyForRole) make the SidCookie without a key and
		// set the role session's key on it, which the client is to keep; a sign-out drops its cookie by a past expiry
		// (the System.Web cookie they convert it to reads the web settings, which a System.Web context outside a server can't open)
		[Fact]
		public void ASidCookieMadeForTheRolesKeyIsKeptAndASignOutsIsDropped()
		{
			var forRole = HEAT.ServiceHelpers.Security.SecurityHelper.CreateSidCookie(null, "/");
			var signOut = HEAT.ServiceHelpers.Security.SecurityHelper.CreateSidCookie(null, "/", DateTime.Now.AddDays(-2));

			Assert.Equal(DateTime.MinValue, forRole.Expires);
			Assert.True(signOut.Expires < DateTime.Now);
		}

		[Fact]
		public void KnowledgeImportCreatesAnArticleAddsItsContentAndKnowsTheFileWasImported()
		{
			var kb = new KBUpload();
			string title = "Imported " + Guid.NewGuid().ToString("N");
			string key = Call(() =>
			{
				Assert.Null(kb.AuthenticateUser("Admin", "wrong", "localhost"));
				return kb.SetRoleForUserSession(kb.AuthenticateUser("Admin", "Admin#1234", "localhost"), "localhost", "Admin");
			});
			// the first import session makes the import tables, whose DDL reads its timeout from the settings, which a
			// System.Web context outside a server hides; the session is named by its key
			string importSession = kb.StartImportSession(key, "tests-host", KnowledgeImportSourceType.NXT);
			Call(() =>
			{
				string id = kb.CreateObject(key, "localhost", Article(null, importSession, title, ("Title", title), ("Status", "Draft")), KnowledgeImportCreationMode.NotDefined, out bool before);
				kb.AddArticleContent(key, "localhost", Article(id, importSession, title, ("Details", "Hold the reset button.")), KnowledgeImportCreationMode.NotDefined);
				string again = kb.CreateObject(key, "localhost", Article(null, importSession, title, ("Title", title)), KnowledgeImportCreationMode.NotDefined, out bool importedBefore);

				Assert.False(before);
				Assert.True(importedBefore);
				Assert.Null(again);
				Assert.Equal("Hold the reset button.", Details(id));
				return id;
			});
		}

		[Fact]
		public void WebAttributesOfTheServiceClassGiveItsMethodToMonoAndAFailedRestCallIsAPlain500()
		{
			var description = new ServiceDescription { ServiceType = typeof(SessionManagement) };
			description.Endpoints.Add(new ServiceEndpoint(ContractDescription.GetContract(typeof(ISessionManagement), typeof(SessionManagement))));
			var behavior = new WcfHttpContextBehavior();
			behavior.Validate(description, null);

			Message rest = null, soap = null;
			behavior.ProvideFault(new HttpException("user not found"), MessageVersion.None, ref rest);
			behavior.ProvideFault(new HttpException("user not found"), MessageVersion.Soap11, ref soap);

			Assert.Equal(typeof(SessionManagement), description.Endpoints[0].Contract.Operations.Find("LoginWithInvoke").SyncMethod.DeclaringType);
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpResponseMessageProperty)rest.Properties[HttpResponseMessageProperty.Name]).StatusCode);
			Assert.Equal("user not found", rest.GetBody<string>());
			Assert.Null(soap);
		}

		// a webHttp host joined by WcfHttpContextBehavior as web.config joins it: the base64 key's padding ('=' raw or %3D) is kept
		[Fact]
		public void ABase64SessionKeyInTheQueryIsBoundWholeWithItsPadding()
		{
			var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			listener.Stop();
			var host = new System.ServiceModel.Web.WebServiceHost(typeof(SessionManagement), new Uri(url));
			host.AddServiceEndpoint(typeof(ISessionManagement), new System.ServiceModel.WebHttpBinding(), "");
			host.Description.Behaviors.Add(new WcfHttpContextBehavior());
			host.Open();
			try
			{
				string key = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(AdminKey()));
				Assert.EndsWith("=", key);
				Assert.Contains("<Name>Admin</Name>", new WebClient().DownloadString(url + "Roles?sessionKey=" + Uri.EscapeDataString(key)));
				Assert.Contains("<Name>Admin</Name>", new WebClient().DownloadString(url + "Roles?sessionKey=" + key.Replace("+", "%2B").Replace("/", "%2F")));
			}
			finally
			{
				host.Close();
			}
		}

		// GET Roles without the query's sessionKey is GetRolesWithGet (the key in a Basic header), not the first-declared GetRoles
		[Fact]
		public void AGetOfRolesWithoutTheQueryKeyReadsTheBasicHeader()
		{
			var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			listener.Stop();
			var host = new System.ServiceModel.Web.WebServiceHost(typeof(SessionManagement), new Uri(url));
			host.AddServiceEndpoint(typeof(ISessionManagement), new System.ServiceModel.WebHttpBinding(), "");
			host.Description.Behaviors.Add(new WcfHttpContextBehavior());
			host.Open();
			try
			{
				var client = new WebClient();
				client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("x:" + AdminKey()));
				string answer = client.DownloadString(url + "Roles");

				Assert.Contains("<RolesResponse", answer);
				Assert.Contains("<Status>Ok</Status>", answer);
			}
			finally
			{
				host.Close();
			}
		}

		// a Basic header's password may hold a colon: the first colon alone ends the user name
		[Fact]
		public void ABasicHeadersPasswordKeepsItsColons()
		{
			var raw = ("Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Admin:pass:word"))).ParseAuthHeaderRaw();

			Assert.Equal(SaaS.Shared.HttpAuthRawStatus.Ok, raw.Status);
			Assert.Equal(new[] { "Admin", "pass:word" }, raw.Credentials);
		}

		[System.ServiceModel.ServiceContract]
		public interface IWrappedBody
		{
			[System.ServiceModel.OperationContract]
			[System.ServiceModel.Web.WebInvoke(UriTemplate = "/Pair?name={name}", BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
			string Pair(string name, List<SaaS.Mobile.Model.Metadata.QuickActionPromptValue> otherValues, SaaS.Mobile.Model.Models.BusinessObject businessObject);
		}

		public class WrappedBody : IWrappedBody
		{
			public string Pair(string name, List<SaaS.Mobile.Model.Metadata.QuickActionPromptValue> otherValues, SaaS.Mobile.Model.Models.BusinessObject businessObject)
			{
				return name + "|" + string.Join(",", otherValues?.Select(v => v.FieldName + "=" + v.Value) ?? new[] { "null" }) + "|" + (businessObject?.RecId ?? "null") + "|" + businessObject?.GetValue("Status");
			}
		}

		// a wrapped JSON body of two parameters (ViewData's GetPromptFieldValueList2): one member each, matched by name, a missing one stays null
		[Fact]
		public void AWrappedJsonBodyBindsEachMemberToItsParameterByName()
		{
			var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			listener.Stop();
			var host = new System.ServiceModel.Web.WebServiceHost(typeof(WrappedBody), new Uri(url));
			host.AddServiceEndpoint(typeof(IWrappedBody), new System.ServiceModel.WebHttpBinding(), "");
			host.Description.Behaviors.Add(new WcfHttpContextBehavior());
			host.Open();
			try
			{
				Func<string, string> post = body =>
				{
					var client = new WebClient();
					client.Headers[HttpRequestHeader.ContentType] = "application/json";
					return client.UploadString(url + "Pair?name=a%3Db", body);
				};

				Assert.Equal("\"a=b|Priority=2|F235|Active\"", post("{\"businessObject\":{\"RecId\":\"F235\",\"Fields\":[{\"Name\":\"Status\",\"Value\":\"Active\"}]},\"otherValues\":[{\"FieldName\":\"Priority\",\"Value\":\"2\"}]}"));
				Assert.Equal("\"a=b||null|\"", post("{\"otherValues\":[]}"));
			}
			finally
			{
				host.Close();
			}
		}

		[Fact]
		public void AdministrationsRulesAndFormsPassTheServiceSerializerAndSavedRulesReadBack()
		{
			var service = new SaaS.WebUI.ServiceAPI.Administration();
			string key = AdminKey();
			string description = "Stamped " + Guid.NewGuid().ToString("N").Substring(0, 6);

			var rules = OverTheWire(Call(() => service.GetBusinessRules(key, "localhost", "Problem#")));
			rules.BeforeSaveValues[0].Description = description;
			// SaveBusinessRules' body: its write reads the web settings, which a System.Web context outside a server can't open
			Meta.Writable.Update(MetaDataDefinition.Revisions.R1.DTO.RuleMetaData.FromDTO(rules), SaaS.Tests.Admin.AdminSession.Admin());
			var read = Call(() => service.GetBusinessRules(key, "localhost", "Problem#"));
			var form = OverTheWire(Call(() => service.GetForm(key, "localhost", "Problem.Form")));

			Assert.Equal(description, read.BeforeSaveValues[0].Description);
			Assert.IsType<MetaDataDefinition.Revisions.R1.ExpressionMetaData.FunctionNode>(read.BeforeSaveValues[0].Expression.Tree);
			Assert.Contains(form.Controls.Values, c => c is MetaDataDefinition.Revisions.R1.FormDataControlMetaData);
		}

		[Fact]
		public void ASeededBusinessObjectsFieldLabelSavesAsAdministrationSavesItAndAStaleCopyIsAConflict()
		{
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			string label = "Subject " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var table = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.TableMetaData>(
				BusinessObjectCtrl.GetObjectDefinition(session, "Problem#", new DDLResult()).TableDef);
			table.Fields["Subject"].DisplayName = label;
			string json = JsonReadWrite.JsonObject.ObjectToJson(table);

			// Administration.SaveGroupBusinessObject's calls (its session comes from the request, which the test has none of)
			var checks = BusinessObjectCtrl.PreSaveBusinessObject(session, json, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified, new Dictionary<string, string>());
			var saved = BusinessObjectCtrl.SaveBusinessObject(session, json, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);
			var stale = BusinessObjectCtrl.PreSaveBusinessObject(session, json, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified, new Dictionary<string, string>());

			Assert.True(checks.Ok, string.Join("; ", checks.Errors));
			Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			Assert.Equal(label, Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("Problem#", session).Fields["Subject"].DisplayName);
			Assert.Contains("Data conflict", stale.Errors.Single());
		}

		// the way WCF's SOAP endpoint passes a value of the contract: written and read by the data contract serializer
		private static T OverTheWire<T>(T value)
		{
			var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
			var stream = new MemoryStream();
			serializer.WriteObject(stream, value);
			stream.Position = 0;
			return (T)serializer.ReadObject(stream);
		}

		private static string AdminKey()
		{
			var service = new SessionManagement();
			var login = Call(() => service.LoginWithInvoke(new LoginRequest { Username = "Admin", Password = "Admin#1234", TenantID = "localhost" }));
			return Call(() => service.SetRoleWithInvoke(new RoleRequest { SessionCookie = login.SessionCookie, Role = "Admin" })).SessionCookie;
		}

		private static ObjectCommandData Article(string id, string importSession, string file, params (string Name, string Value)[] fields)
		{
			var source = new[] { ("Host", "tests-host"), ("Path", "/kb"), ("FileName", file + ".docx"), ("SessionID", importSession), ("SourceType", "NXT") };
			return new ObjectCommandData
			{
				ObjectId = id,
				ObjectType = "FRS_Knowledge#Document",
				Fields = fields.Concat(source).Select(f => new ObjectCommandDataFieldValue { Name = f.Item1, Value = f.Item2 }).ToList()
			};
		}

		private static string Details(string recId)
		{
			using (var connection = new Connection(TenantData.Tenant()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("FRS_Knowledge");
				query.AddField("Details");
				query.AddWhere(r => r.tf["RecId"] == recId);
				return query.Select(r => r.tf["Details"].GetString()).Single();
			}
		}
	}
}
