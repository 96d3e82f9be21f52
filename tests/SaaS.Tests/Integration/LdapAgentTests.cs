/*
 * Runs an LDAP sync end to end through TALdapController. It starts a local slapd with
 * tools/ldap/ldap.sh and starts TrustedAgentServiceStandIn.TrustedAgentServiceModule. It then
 * creates an agent policy from LDAP settings and stores wizard data with field mappings for that
 * policy. A sync request goes out through the controller, and the agent posts its result back to
 * an HttpListener that this test hosts, which hands it to GetLdapSyncResponse. Last, a sync
 * against a missing base node and a lookup of an unknown policy must fail, and the Profile table
 * must hold the two synced people with their mapped fields.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using DataLayer;
using Newtonsoft.Json;
using SaaS.WebUI;
using SaaS.WebUI.RestAPI.Controllers;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.DirectoryService.LdapConnectionService;
using Xunit;

namespace SaaS.Tests.Integration
{
	/// <summary>The REST LDAP controller through the trusted agent (its stand-in) on a private slapd (127.0.0.1:3897, off the LDAP tests' 3891).</summary>
	public class LdapAgentTests
	{
		[Fact]
		public void TheAgentSyncsThePolicysPeopleIntoEmployeesButAnUnknownPolicyOrBaseDnFails()
		{
			var session = SaaS.Tests.Records.RecordSession.Admin();
			// WaitForExit makes sure the start script has finished before the agent module tries
			// to reach the directory; Root() supplies the working directory the script path is
			// relative to.
			using (var p = Process.Start(new ProcessStartInfo("bash", "tools/ldap/ldap.sh start 3897") { UseShellExecute = false, WorkingDirectory = Root() }))
			{
				p.WaitForExit();
			}
			TrustedAgentServiceStandIn.TrustedAgentServiceModule.Start();
			var settings = new LdapSettingsDto();
			// Each entry is split at its first '=', so values may contain more '=':
			// "userName=cn=admin,dc=example,dc=test" gives the key "userName" and the value
			// "cn=admin,dc=example,dc=test".
			foreach (var s in new[] { "server=127.0.0.1:3897", "userName=cn=admin,dc=example,dc=test", "password=Admin#1234", "baseDn=ou=People,dc=example,dc=test", "filters=(|(uid=ljones)(uid=rpatel))" })
				settings.Settings[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
			// The agent's answer is JSON, and its PolicyId property is the id that ties the wizard
			// data and the sync requests below to this policy.
			string policyId = (string)Newtonsoft.Json.Linq.JObject.Parse(new SaaS.WebUI.RestAPI.Helpers.AgentPolicyIntegrationHelper(TrustedAgentServiceStandIn.TrustedAgentServiceModule.Prefix).CreateAgentPolicy(session, settings).content)["PolicyId"];
			// The fieldMappings send givenName to FirstName and title to Title, which is what the
			// Profile rows are checked against at the end.
			Controller(session).SaveWizardData(new WizardDto { policyId = policyId, name = "Agent people " + policyId.Substring(0, 6),
				value = "{\"settingName\":\"Agent people\",\"openLdap\":true,\"filters\":\"(|(uid=ljones)(uid=rpatel))\",\"fieldMappings\":{\"FirstName\":\"givenName\",\"Title\":\"title\"}}" });
			// The request JSON the controller sends is the one stored for this policy by the
			// SaveWizardData call just above, so these two steps must run in this order.
			string requestJson = SaaS.WebUI.src.LDAP.LDAPPasswordHelper.LoadWizardJson(policyId, session);

			// this test hosts the tenant's api/rest/ldap/syncresponse, where the agent posts its results
			var listener = new HttpListener();
			listener.Prefixes.Add(TrustedAgentServiceStandIn.TrustedAgentServiceModule.TenantBaseUrl);
			listener.Start();
			// GetContext is called once, so this host answers exactly one posted result, using a
			// fresh controller's GetLdapSyncResponse and copying its HTTP status code into the
			// reply.
			var host = Task.Run(() =>
			{
				var context = listener.GetContext();
				var posted = JsonConvert.DeserializeObject<SyncCustomResultDTO>(new StreamReader(context.Request.InputStream).ReadToEnd());
				context.Response.StatusCode = (int)((ResponseMessageResult)Controller(session).GetLdapSyncResponse(posted)).Response.StatusCode;
				context.Response.Close();
			});
			try
			{
				var synced = Answer(Controller(session).PostLdapSyncRequest(new LdapSyncRequestDto { RecId = policyId, RequestJson = requestJson }));
				// Gives the agent up to five seconds to post its result and the host time to
				// process it before the next requests and the Profile checks run.
				host.Wait(5000);
				// Setting Node points the search at a base DN that has no entry in the directory,
				// so the agent reports NoSuchObject instead of a count.
				var wrongNode = Answer(Controller(session).PostLdapSyncRequest(new LdapSyncRequestDto { RecId = policyId, RequestJson = requestJson, Ldapfilter = new LdapFilters { Node = "ou=Nobody,dc=example,dc=test" } }));
				// GetLdapEntries returns a task, and .Result blocks until the controller has
				// answered.
				var unknown = Answer(Controller(session).GetLdapEntries("NOSUCHPOLICY").Result);

				// A count of 2 matches the two uid alternatives of the filter sent with the
				// settings.
				Assert.Contains("\"Success\":true,\"Count\":2", synced.content);
				Assert.Contains("\"Success\":false,\"Message\":\"NoSuchObject\"", wrongNode.content);
				Assert.Equal(HttpStatusCode.NotFound, unknown.status);
				using (var connection = new Connection(session))
				{
					var q = new Query { Connection = connection };
					q.AddTable("Profile");
					q.AddFields("LoginID", "FirstName", "Title");
					q.AddWhere(r => r.tf["LoginID"] == (DataValue)"ljones" | r.tf["LoginID"] == (DataValue)"rpatel");
					var people = q.Cast<global::DataLayer.Record>().Select(r => r.tf["LoginID"].GetString() + ":" + r.tf["FirstName"].GetString() + ":" + r.tf["Title"].GetString()).ToList();
					Assert.Contains("rpatel:Ravi:Accountant", people);
					// Only the login and first name of the second person are fixed; the text after
					// the second colon, its Title, is left unchecked.
					Assert.Contains(people, x => x.StartsWith("ljones:Laura:"));
				}
			}
			finally
			{
				// Closing in finally frees the listener prefix even when an assertion throws, so a
				// later test can bind it again.
				listener.Close();
			}
		}

		// made before any test (TestsStart): the controller reads its settings from App.config, which the first System.Web request hides
		private static readonly System.Collections.Generic.Queue<TALdapController> Made = new System.Collections.Generic.Queue<TALdapController>(System.Linq.Enumerable.Range(0, 5).Select(i => new TALdapController()));

		/// <summary>
		/// Takes the next controller from the Made queue, which holds five controllers built when
		/// the class is initialised. Each call attaches a new request and configuration and stores
		/// the session under ContextConst.SessionContext. The test calls this exactly five times,
		/// so a sixth call would make Queue.Dequeue throw InvalidOperationException.
		/// </summary>
		private static TALdapController Controller(ISessionContext session)
		{
			var controller = Made.Dequeue();
			controller.Request = new HttpRequestMessage();
			controller.Configuration = new HttpConfiguration();
			controller.Request.Properties[ContextConst.SessionContext] = session;
			return controller;
		}

		/// <summary>
		/// Unwraps a ResponseMessageResult whose content is an ObjectContent and returns its value
		/// as a TrustedAgentResponse; any other result shape throws InvalidCastException.
		/// </summary>
		private static TrustedAgentResponse Answer(IHttpActionResult result) => (TrustedAgentResponse)((ObjectContent)((ResponseMessageResult)result).Response.Content).Value;

		/// <summary>
		/// Walks up from the test's base directory until a folder containing tools/ldap/ldap.sh is
		/// found; at the file-system root Parent is null, so the loop then throws
		/// NullReferenceException.
		/// </summary>
		private static string Root()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "tools", "ldap", "ldap.sh")))
				dir = dir.Parent;
			return dir.FullName;
		}
	}
}
