/*
 * Checks how RemoteControlHelper asks a core for a device's remote-control token. A local
 * HttpListener with Basic authentication answers with the credentials, body or path it received,
 * so each token string shows what the helper sent. The RemoteControl row for epm-core-1 is pointed
 * at the listener during a test and set back afterwards. The second test adds a row for a second
 * core with its own account and URL, and deletes it by RecId.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.RestAPI.Helpers;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>The remote-control token of a device from the tenant's EPM core (api/rest/RemoteControl/GetToken).</summary>
	public class RemoteControlTokenTests
	{
		/// <summary>
		/// Updates every RemoteControl row whose EPMCore is epm-core-1, so the tests need such a
		/// row to exist.
		/// </summary>
		private static void SetTokenUrl(ISessionContext session, string url)
		{
			using (var connection = new Connection(session))
			using (var update = new Update("RemoteControl") { Connection = connection })
			{
				update.SetValue("JWTTokenURL", url);
				update.AddWhere(r => r.tf["EPMCore"] == "epm-core-1");
				update.Execute();
			}
		}

		[Fact]
		public void TheTokenIsAskedWithTheDecryptedAccountForTheDevice()
		{
			var session = AdminSession.Admin();
			var listener = new HttpListener();
			// Random.Next with an exclusive upper bound picks a port from 20000 to 29999, and the
			// second test uses 30000 to 39999, so the two tests never share a port.
			string prefix = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/EpmTest/";
			listener.Prefixes.Add(prefix);
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			// Serves exactly one request and echoes the Basic credentials and the request body, so
			// the expected token string spells out what the helper sent.
			var server = Task.Run(() =>
			{
				var context = listener.GetContext();
				var identity = (HttpListenerBasicIdentity)context.User.Identity;
				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				byte[] answer = Encoding.UTF8.GetBytes("token:" + identity.Name + ":" + identity.Password + ":" + body);
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			});
			SetTokenUrl(session, prefix + "jwt");
			try
			{
				// The answer holds the account name, its password in plain text and the body
				// =##PC-0001#, so the helper sends the device name in the body and the decrypted
				// account as Basic credentials.
				Assert.Equal("token:rcadmin:Rc#1234:=##PC-0001#", new RemoteControlHelper().GetToken(session, "PC-0001", "epm-core-1"));
				// A core with no RemoteControl row gives null.
				Assert.Null(new RemoteControlHelper().GetToken(session, "PC-0001", "no-such-core"));
				Assert.Equal("https://epm-core-1.example.test/remotecontrol/", new RemoteControlHelper().GetRemoteControlURL(session, "epm-core-1"));
			}
			finally
			{
				// Restores the row's earlier token URL so that later tests against epm-core-1 are
				// unaffected.
				SetTokenUrl(session, "http://127.0.0.1:8080/EpmStandIn/jwt");
				listener.Stop();
			}
			Assert.True(server.IsCompleted);
		}

		[Fact]
		public void EachCoreIsAskedWithItsOwnAccount()
		{
			var session = AdminSession.Admin();
			var listener = new HttpListener();
			string prefix = "http://127.0.0.1:" + new Random().Next(30000, 40000) + "/EpmTest/";
			listener.Prefixes.Add(prefix);
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			var server = Task.Run(() =>
			{
				// Serves two requests, echoing the user name and the path, so each answer shows
				// which account and which URL were used.
				for (int i = 0; i < 2; i++)
				{
					var context = listener.GetContext();
					byte[] answer = Encoding.UTF8.GetBytes("token:" + context.User.Identity.Name + ":" + context.Request.Url.AbsolutePath);
					context.Response.OutputStream.Write(answer, 0, answer.Length);
					context.Response.Close();
				}
			});
			// Upper-case hex id for the inserted row, which is deleted again in finally.
			string second = Guid.NewGuid().ToString("N").ToUpperInvariant();
			SetTokenUrl(session, prefix + "jwt");
			using (var connection = new Connection(session))
			using (var insert = new Insert("RemoteControl") { Connection = connection })
			{
				insert.SetValue("RecId", second);
				insert.SetValue("UserName", "rcadmin2");
				// Stored encrypted. The helper decrypts stored passwords before sending them, as
				// the first test shows.
				insert.SetValue("Password", "r/t7laytND8FeOKcNGtw9d==");
				insert.SetValue("EPMCore", "epm-core-2");
				insert.SetValue("JWTTokenURL", prefix + "jwt2");
				insert.Execute();
			}
			try
			{
				// a second core's token is asked with its own account, and the first core's with the first account
				Assert.Equal("token:rcadmin2:/EpmTest/jwt2", new RemoteControlHelper().GetToken(session, "PC-0001", "epm-core-2"));
				// Each core's answer carries its own account name and its own token path, so
				// neither call reuses the other core's row.
				Assert.Equal("token:rcadmin:/EpmTest/jwt", new RemoteControlHelper().GetToken(session, "PC-0001", "epm-core-1"));
			}
			finally
			{
				using (var connection = new Connection(session))
				using (var delete = new Delete("RemoteControl") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == second);
					delete.Execute();
				}
				SetTokenUrl(session, "http://127.0.0.1:8080/EpmStandIn/jwt");
				listener.Stop();
			}
		}
	}
}
