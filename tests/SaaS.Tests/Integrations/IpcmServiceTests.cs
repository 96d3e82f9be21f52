/*
 * Tests of the MSP tenant check and of clients that talk HTTP to external services. For the
 * gateway and Click2Talk tests, an HttpListener on a free loopback port plays the server. A
 * background task answers a fixed number of requests, and server.Wait(5000) then confirms all of
 * them arrived. The listener is stopped in finally. The Click2Talk status test also makes the
 * process-wide AppSettings writable for one key and restores them afterwards. The last test writes
 * a remote control session to the Journal table, updates it, reads it back and deletes it.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DataLayer;
using MetaDataDefinition;
using RemoteControl;
using SaaS.Tests.Admin;
using SaaS.WebUI;
using SaaS.WebUI.MVC;
using Xunit;

namespace SaaS.Tests.Integrations
{
	/// <summary>The MSP tenant check of the sign-in (AccountController.AuthorizeMSPTenant) and the NTR remote-control gateway client.</summary>
	public class IpcmServiceTests
	{
		/// <summary>
		/// Reuses the admin's tenant and session ID, so only the login and the role differ from the
		/// admin session.
		/// </summary>
		private static SessionContext Session(string loginId, string role)
		{
			var admin = AdminSession.Admin();
			return new SessionContext(new global::DataLayer.SessionInfo(AdminSession.TenantId, admin.SessionId(), loginId, new SecondaryKeyInfo { Role = role }));
		}

		[Fact]
		public void OnlyAUserOfTheTenantsPrimaryMspUnitMayWorkInIt()
		{
			// Admin belongs to the IT unit, the primary MSP unit of localhost (39-ipcm.sql); User1 to Sales
			AccountController.AuthorizeMSPTenant(AdminSession.Admin(), "localhost");
			// Assert.Throws<Exception> demands exactly System.Exception, not a subclass.
			var denied = Assert.Throws<Exception>(() => AccountController.AuthorizeMSPTenant(Session("User1", "SelfService"), "localhost"));
			Assert.Contains("Access Denied to this Tenant", denied.Message);
			// The same admin is refused for a tenant it does not belong to.
			Assert.Throws<Exception>(() => AccountController.AuthorizeMSPTenant(AdminSession.Admin(), "other.example.test"));
		}

		[Fact]
		public void TheGatewayClientReadsASessionWithTheAccountAndKnowsAnUnknownOne()
		{
			var listener = new HttpListener();
			string prefix = "http://127.0.0.1:" + Workflow.RestWebServiceActionTests.FreePort() + "/Ntr/";
			listener.Prefixes.Add(prefix);
			// Basic authentication makes context.User an HttpListenerBasicIdentity, so the handler
			// can read the password.
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			var server = Task.Run(() =>
			{
				// Serves exactly three requests, one for each GetSession call below. A fourth call
				// would hang.
				for (int i = 0; i < 3; i++)
				{
					var context = listener.GetContext();
					var identity = (HttpListenerBasicIdentity)context.User.Identity;
					string id = context.Request.QueryString["id"];
					// Wrong password gives 401, id S1 gives 200 and any other id gives 404. S2
					// with "pw" therefore gets 404, which GetSession answers with null. "wrong"
					// gets 401, which surfaces as a WebException.
					context.Response.StatusCode = identity.Password != "pw" ? 401 : id == "S1" ? 200 : 404;
					byte[] answer = System.Text.Encoding.UTF8.GetBytes("{\"SessionId\":\"S1\",\"State\":\"Active\"}");
					// Only a 200 carries the JSON session body.
					if (context.Response.StatusCode == 200)
						context.Response.OutputStream.Write(answer, 0, answer.Length);
					context.Response.Close();
				}
			});
			try
			{
				NtrSession session = new NtrClient(prefix, "op", "pw").GetSession("S1");
				Assert.Equal(NtrSessionState.Active, session.State);
				Assert.Null(new NtrClient(prefix, "op", "pw").GetSession("S2"));
				Assert.Throws<WebException>(() => new NtrClient(prefix, "op", "wrong").GetSession("S1"));
				// True only if the task answered all three requests within five seconds.
				Assert.True(server.Wait(5000));
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ClickToTalkAsksTheTelephonyServerWithTheTenantsAccount()
		{
			// No IPCM config is stored for localhost, so the Click2Talk client below is built from
			// a config object given directly.
			Assert.Null(ServiceManagement.WebUI.Management.IpcmConfigStorage.GetConfig("localhost"));

			var listener = new HttpListener();
			string prefix = "http://127.0.0.1:" + Workflow.RestWebServiceActionTests.FreePort() + "/c2t/";
			listener.Prefixes.Add(prefix);
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			var server = Task.Run(() =>
			{
				var context = listener.GetContext();
				var identity = (HttpListenerBasicIdentity)context.User.Identity;
				string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
				// The token echoes the Basic credentials and says "call" only when ServiceDesk and
				// 555-0100 both appear as element text. Asserting "ipcm:pw:call" therefore checks
				// the login and the request body together.
				string token = identity.Name + ":" + identity.Password + ":" + (body.Contains(">ServiceDesk<") && body.Contains(">555-0100<") ? "call" : "wrong");
				byte[] answer = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><tns:InitC2TRequestResponse xmlns:tns=\"urn:Click2Talk\"><Code xsi:type=\"xsd:int\">0</Code><Token xsi:type=\"xsd:string\">" + token + "</Token></tns:InitC2TRequestResponse></soap:Body></soap:Envelope>");
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			});
			try
			{
				// The service URL is the listener prefix with a "?WSDL" query.
				var click2Talk = SaaS.WebUI.IPCM.IPCMController.GetClick2Talk(new CentralConfig.Contract.TenantIPCMConfig { Url = prefix + "?WSDL", LoginID = "ipcm", Password = "pw" });
				string token;
				Assert.Equal(0, click2Talk.InitC2TRequest("ServiceDesk", "9E0E23752DDDD4A29C087F402AB51E48", "555-0100", "Incident", "R1", out token));
				Assert.Equal("ipcm:pw:call", token);
				Assert.True(server.Wait(5000));
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void AClickToTalkCallsStatusComesFromTheTelephonyServer()
		{
			var listener = new HttpListener();
			string prefix = "http://127.0.0.1:" + Workflow.RestWebServiceActionTests.FreePort() + "/c2t/";
			listener.Prefixes.Add(prefix);
			listener.Start();
			var server = Task.Run(() =>
			{
				// Two requests: one for the known token T1 and one for T2.
				for (int i = 0; i < 2; i++)
				{
					var context = listener.GetContext();
					// A body containing ">T1<" gets Code 0; anything else gets Code 1 with the
					// same status fields.
					bool known = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd().Contains(">T1<");
					byte[] answer = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><tns:GetC2TStatusResponse xmlns:tns=\"urn:Click2Talk\"><Code xsi:type=\"xsd:int\">" + (known ? 0 : 1) + "</Code><Status xsi:type=\"xsd:string\">Cancelled</Status><StatusId xsi:type=\"xsd:int\">2</StatusId><Reason xsi:type=\"xsd:string\">By caller</Reason><Final xsi:type=\"xsd:boolean\">true</Final></tns:GetC2TStatusResponse></soap:Body></soap:Envelope>");
					context.Response.ContentType = "text/xml; charset=utf-8";
					context.Response.OutputStream.Write(answer, 0, answer.Length);
					context.Response.Close();
				}
			});
			var session = AdminSession.Admin();
			SystemWebContext.Create("http://localhost/", "", new System.IO.StringWriter()); // switches on the web configuration system first
			var settings = System.Configuration.ConfigurationManager.AppSettings;
			// AppSettings is read-only at run time. Flipping the non-public IsReadOnly property
			// lets Set add IPCM.Url, the address GetClick2TalkStatus must use to reach this
			// listener.
			var readOnly = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			readOnly.SetValue(settings, false);
			settings.Set("IPCM.Url", prefix);
			try
			{
				var status = SaaS.WebUI.IPCM.IPCMController.GetClick2TalkStatus("T1", session);
				// StatusId is compared as the string "2". A final Cancelled status gives CanCancel
				// false and CanClose true.
				Assert.Equal(new object[] { "T1", "Cancelled", "2", false, true }, new object[] { status.Id, status.Status, status.StatusId, status.CanCancel, status.CanClose });
				// Code 1 from the server becomes an ApplicationException.
				Assert.Throws<ApplicationException>(() => SaaS.WebUI.IPCM.IPCMController.GetClick2TalkStatus("T2", session));
				Assert.True(server.Wait(5000));
			}
			finally
			{
				// Removes the key, makes the settings read-only again and clears
				// HttpContext.Current, since both are shared by the whole process.
				settings.Remove("IPCM.Url");
				readOnly.SetValue(settings, true);
				System.Web.HttpContext.Current = null;
				listener.Stop();
			}
		}

		[Fact]
		public void ARemoteControlSessionIsJournaledOnItsRecordAndEnds()
		{
			var session = AdminSession.Admin();
			// The first 12 hex digits of a GUID give a session ID unique to this run.
			string sessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
			using (var connection = new Connection(session))
			{
				var response = new SaveAndActionResponse();
				// InsertSession writes a Journal record under the given parent record and also
				// reports its ID through response.insertedId.
				string recId = SaaS.WebUI.RemoteControl.Helpers.RemoteControlHelper.InsertSession(new NtrSession { SessionId = sessionId, State = NtrSessionState.Pending, StartDateTime = new DateTime(2026, 12, 1, 9, 0, 0) },
					"Incident", "50B079B08A39BD7FF7F964E9E32FAFF3", "pw", "Printer driver", true, session, connection, response);
				Assert.Equal(recId, response.insertedId);

				var details = SaaS.WebUI.RemoteControl.Helpers.RemoteControlHelper.GetSessionDetails(sessionId, session, connection);
				Assert.Equal(recId, details.SessionObjectRecId);
				Assert.Equal("Printer driver", details.SessionSubject);
				// An unknown session ID answers null.
				Assert.Null(SaaS.WebUI.RemoteControl.Helpers.RemoteControlHelper.GetSessionDetails("no-such-session", session, connection));

				// Moves the session to Inactive and sets its end time to 09:30 on the same day.
				SaaS.WebUI.RemoteControl.Helpers.RemoteControlHelper.UpdateSession(recId, "Inactive", details.StartDateTime, new DateTime(2026, 12, 1, 9, 30, 0), true, session, connection, details.SessionSubject);
				var query = new Query { Connection = connection };
				query.AddTable("Journal");
				query.AddFields("SessionState", "EndDateTime", "ParentLink_RecID");
				query.AddWhere(r => r.tf["RecId"] == recId);
				// Reads the row back: the state, the end time at minute precision and the parent
				// link given at insert.
				Assert.Equal("Inactive|2026-12-01 09:30|50B079B08A39BD7FF7F964E9E32FAFF3", System.Linq.Enumerable.Single(System.Linq.Enumerable.Select(query,
					r => r.tf["SessionState"].FetchString() + "|" + r.tf["EndDateTime"].FetchDateTime()?.ToString("yyyy-MM-dd HH:mm") + "|" + r.tf["ParentLink_RecID"].FetchString())));
				// Removes the Journal row so the tenant holds no test session afterwards.
				var delete = new Delete("Journal") { Connection = connection };
				delete.AddWhere(r => r.tf["RecId"] == recId);
				delete.Execute();
			}
		}
	}
}
