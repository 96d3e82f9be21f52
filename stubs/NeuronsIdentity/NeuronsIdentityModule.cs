// Stands in for the Neurons identity provider's OAuth device flow (connect/deviceauthorization, connect/token with the device_code and refresh_token grants, and the page where a person approves the device) that the on-premise tenant's ClientRegistration names; answers under /NeuronsIdentityStandIn/ (clients in appSettings "NeuronsIdentityStandIn.Clients", separated by ';').
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace NeuronsIdentityStandIn
{
	/// <summary>
	/// Runs the device flow inside this web application's own request pipeline: Authorize stores a
	/// pending device under a random device code, Approve marks it approved by user code, and Token
	/// trades an approved, unexpired device code or a refresh token for an HMAC-signed JWT. A
	/// successful exchange removes the code or refresh token it used, so each one works only once.
	/// </summary>
	public class NeuronsIdentityModule : IHttpModule
	{
		public const string PathPrefix = "/NeuronsIdentityStandIn/";
		private class Device { public string ClientId, UserCode; public bool Approved; public DateTime Expires; }
		private static readonly ConcurrentDictionary<string, Device> Devices = new ConcurrentDictionary<string, Device>();
		private static readonly ConcurrentDictionary<string, string> RefreshTokens = new ConcurrentDictionary<string, string>();
		/// <summary>
		/// The key is made anew in each process, so a token issued before a restart no longer
		/// verifies.
		/// </summary>
		private static readonly byte[] SigningKey = Random(32);

		public void Init(HttpApplication application)
		{
			application.BeginRequest += (sender, e) =>
			{
				var context = ((HttpApplication)sender).Context;
				if (context.Request.Path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
				{
					string path = context.Request.Path.Substring(PathPrefix.Length).ToLowerInvariant();
					context.Response.ContentType = "application/json";
					context.Response.SuppressFormsAuthenticationRedirect = true;
					if (path == "connect/deviceauthorization")
						Authorize(context);
					else if (path == "connect/token")
						Token(context);
					else if (path == "device")
						Approve(context);
					else
						context.Response.StatusCode = 404;
					((HttpApplication)sender).CompleteRequest();
				}
			};
		}

		public void Dispose()
		{
		}

		private static void Authorize(HttpContext context)
		{
			string clientId = context.Request.Form["client_id"];
			if (!IsClient(clientId))
			{
				Answer(context, 400, new { error = "invalid_client" });
				return;
			}
			string deviceCode = Code(Random(24)), userCode = Code(Random(6)).Substring(0, 8).ToUpperInvariant();
			Devices[deviceCode] = new Device { ClientId = clientId, UserCode = userCode, Expires = DateTime.UtcNow.AddMinutes(10) };
			string verification = context.Request.Url.GetLeftPart(UriPartial.Authority) + PathPrefix + "device";
			Answer(context, 200, new { device_code = deviceCode, user_code = userCode, verification_uri = verification,
				verification_uri_complete = verification + "?user_code=" + userCode, expires_in = 600, interval = 5 });
		}

		// the page where the signed-in person confirms the user code shown to them
		private static void Approve(HttpContext context)
		{
			// Approves the first unexpired device whose user code matches, from a GET or a POST,
			// without signing the person in. A real device-flow provider has the person
			// authenticate at the verification page before approving.
			var device = Devices.Values.FirstOrDefault(d => d.UserCode == context.Request["user_code"] && d.Expires > DateTime.UtcNow);
			if (device == null)
			{
				Answer(context, 400, new { error = "invalid_user_code" });
				return;
			}
			device.Approved = true;
			Answer(context, 200, new { approved = true, client_id = device.ClientId });
		}

		private static void Token(HttpContext context)
		{
			string clientId = context.Request.Form["client_id"], grant = context.Request.Form["grant_type"];
			Device device;
			string owner;
			if (!IsClient(clientId))
				Answer(context, 400, new { error = "invalid_client" });
			else if (grant == "urn:ietf:params:oauth:grant-type:device_code")
			{
				string code = context.Request.Form["device_code"] ?? string.Empty;
				if (!Devices.TryGetValue(code, out device) || device.ClientId != clientId)
					Answer(context, 400, new { error = "invalid_grant" });
				else if (device.Expires < DateTime.UtcNow)
					Answer(context, 400, new { error = "expired_token" });
				else if (!device.Approved)
					Answer(context, 400, new { error = "authorization_pending" });
				else if (Devices.TryRemove(code, out device))
					Issue(context, clientId, context.Request.Form["scope"]);
			}
			else if (grant == "refresh_token")
			{
				if (RefreshTokens.TryRemove(context.Request.Form["refresh_token"] ?? string.Empty, out owner) && owner == clientId)
					Issue(context, clientId, context.Request.Form["scope"]);
				else
					Answer(context, 400, new { error = "invalid_grant" });
			}
			else
				Answer(context, 400, new { error = "unsupported_grant_type" });
		}

		private static void Issue(HttpContext context, string clientId, string scope)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string header = Code(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { alg = "HS256", typ = "JWT" })));
			string payload = Code(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { client_id = clientId, scope, iat = now, exp = now + 3600, jti = Code(Random(8)) })));
			string signature;
			using (var hmac = new HMACSHA256(SigningKey))
				signature = Code(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload)));
			string refresh = Code(Random(32));
			RefreshTokens[refresh] = clientId;
			Answer(context, 200, new { access_token = header + "." + payload + "." + signature, expires_in = 3600, token_type = "Bearer", refresh_token = refresh, scope });
		}

		private static bool IsClient(string clientId)
		{
			return !string.IsNullOrEmpty(clientId) && (ConfigurationManager.AppSettings["NeuronsIdentityStandIn.Clients"] ?? string.Empty)
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Contains(clientId);
		}

		private static byte[] Random(int length)
		{
			var bytes = new byte[length];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			return bytes;
		}

		private static string Code(byte[] bytes)
		{
			return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		private static void Answer(HttpContext context, int status, object body)
		{
			context.Response.StatusCode = status;
			context.Response.Write(JsonConvert.SerializeObject(body));
		}
	}
}
