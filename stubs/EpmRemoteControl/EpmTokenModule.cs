// Stands in for the remote-control token service of an EPM core server, which the program calls at the JWT token URL of
// the tenant's RemoteControl record (RestAPI/Helpers/RemoteControlHelper.GetToken) with the record's user and password as
// HTTP credentials and the body "=##<device name>#"; that server is not part of this program. Like it, this module asks
// for Basic credentials, checks them against its accounts (appSettings "EpmStandIn.Accounts", user:password pairs
// separated by ';') and answers a JSON web token for the device, signed with the account's password (HS256), valid for
// 15 minutes. web.config names this module, which answers the requests under /EpmStandIn/.
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace EpmRemoteControlStandIn
{
	public class EpmTokenModule : IHttpModule
	{
		public const string PathPrefix = "/EpmStandIn/";

		public void Init(HttpApplication application)
		{
			application.BeginRequest += (sender, e) =>
			{
				var context = ((HttpApplication)sender).Context;
				if (context.Request.Path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
				{
					ProcessRequest(context);
					((HttpApplication)sender).CompleteRequest();
				}
			};
		}

		public void Dispose()
		{
		}

		private static void ProcessRequest(HttpContext context)
		{
			string user = null;
			string password = null;
			string authorization = context.Request.Headers["Authorization"];
			if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
				if (pair.Length == 2 && IsAccount(pair[0], pair[1]))
				{
					user = pair[0];
					password = pair[1];
				}
			}
			if (user == null)
			{
				context.Response.StatusCode = 401;
				context.Response.SuppressFormsAuthenticationRedirect = true;
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"EPM\"");
				context.Response.Write("Invalid credentials");
				return;
			}

			string body;
			using (var reader = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8))
			{
				body = reader.ReadToEnd();
			}
			string device = body.StartsWith("=##", StringComparison.Ordinal) && body.EndsWith("#", StringComparison.Ordinal) && body.Length > 4
				? body.Substring(3, body.Length - 4) : null;
			if (string.IsNullOrEmpty(device))
			{
				context.Response.StatusCode = 400;
				context.Response.Write("No device name in the request");
				return;
			}

			context.Response.ContentType = "text/plain";
			context.Response.Write(Token(user, device, password));
		}

		private static bool IsAccount(string user, string password)
		{
			return (ConfigurationManager.AppSettings["EpmStandIn.Accounts"] ?? string.Empty)
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Any(a => a == user + ":" + password);
		}

		private static string Token(string user, string device, string secret)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string header = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { alg = "HS256", typ = "JWT" })));
			string payload = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sub = user, device, iat = now, exp = now + 15 * 60 })));
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
			{
				return header + "." + payload + "." + Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload)));
			}
		}

		private static string Base64Url(byte[] bytes)
		{
			return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}
	}
}
