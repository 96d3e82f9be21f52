// Stands in for the tenant's OpenID 2.0 provider (provider TestOpenId, appSetting OpenIdStandIn.Url, 127.0.0.1:8198/openid/): checkid_setup asserts the identity named (identifier_select asks only a user name; no password check) with a signature of a private association and an attribute exchange answer (e-mail user@openid.test), check_authentication verifies such a signature once, and each identity URL answers its XRDS discovery document.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace OpenIdProviderStandIn
{
	/// <summary>
	/// Serves the OpenID 2.0 provider on its own HttpListener. Every positive assertion is signed
	/// with the one association under Handle, whose key is created on first use and kept only in
	/// memory. A relying party can check an assertion only by sending it back in
	/// check_authentication, so assertions made before a restart fail that check.
	/// </summary>
	public class OpenIdProviderModule : IHttpModule
	{
		private const string Ns = "http://specs.openid.net/auth/2.0";
		private const string IdentifierSelect = "http://specs.openid.net/auth/2.0/identifier_select";
		private static readonly object Gate = new object();
		private static HttpListener _listener;
		// the private associations of this provider: handle -> HMAC-SHA256 key; the nonces already verified
		private static readonly ConcurrentDictionary<string, byte[]> Associations = new ConcurrentDictionary<string, byte[]>();
		private static readonly ConcurrentDictionary<string, bool> VerifiedNonces = new ConcurrentDictionary<string, bool>();
		private static readonly string Handle = Guid.NewGuid().ToString("N");

		public void Init(HttpApplication application)
		{
			Start();
		}

		public void Dispose()
		{
		}

		/// <summary>Starts the listener once; when the prefix is taken, another process's stand-in serves it.</summary>
		public static void Start()
		{
			lock (Gate)
			{
				string url = ConfigurationManager.AppSettings["OpenIdStandIn.Url"];
				if (_listener != null || string.IsNullOrEmpty(url))
					return;
				var listener = new HttpListener();
				listener.Prefixes.Add(url);
				try
				{
					listener.Start();
				}
				catch (Exception)
				{
					return;
				}
				_listener = listener;
				System.Threading.Tasks.Task.Run(() =>
				{
					while (listener.IsListening)
					{
						HttpListenerContext context;
						try
						{
							context = listener.GetContext();
						}
						catch (Exception)
						{
							return;
						}
						System.Threading.Tasks.Task.Run(() => Answer(context));
					}
				});
			}
		}

		private static void Answer(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			string endpoint = ConfigurationManager.AppSettings["OpenIdStandIn.Url"].TrimEnd('/');
			string path = request.Url.AbsolutePath.TrimEnd('/');
			string endpointPath = new Uri(endpoint).AbsolutePath.TrimEnd('/');
			NameValueCollection p = request.HttpMethod == "POST"
				? HttpUtility.ParseQueryString(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd())
				: HttpUtility.ParseQueryString(request.Url.Query);
			string contentType = "text/plain; charset=utf-8", body;
			int status = 200;
			string mode = p["openid.mode"];
			if (!string.Equals(path, endpointPath, StringComparison.OrdinalIgnoreCase))
			{
				// an identity URL (endpoint/user): its discovery document names this provider for sign-on
				contentType = "application/xrds+xml";
				body = Xrds("http://specs.openid.net/auth/2.0/signon", endpoint);
			}
			else if (mode == null)
			{
				contentType = "application/xrds+xml";
				body = Xrds("http://specs.openid.net/auth/2.0/server", endpoint);
			}
			else if (mode == "check_authentication")
			{
				// the assertion's fields as sent, its mode aside
				var asserted = new NameValueCollection(p) { ["openid.mode"] = "id_res" };
				bool valid = Associations.TryGetValue(p["openid.assoc_handle"] ?? string.Empty, out byte[] key)
					&& p["openid.sig"] == Sign(key, asserted) && VerifiedNonces.TryAdd(p["openid.response_nonce"] ?? string.Empty, true);
				body = "ns:" + Ns + "\nis_valid:" + (valid ? "true" : "false") + "\n";
			}
			else if ((mode == "checkid_setup" || mode == "checkid_immediate") && p["openid.ns"] == Ns && !string.IsNullOrEmpty(p["openid.return_to"]))
			{
				string identity = p["openid.identity"];
				string user = identity == IdentifierSelect ? p["username"]
					: identity != null && identity.StartsWith(endpoint + "/", StringComparison.OrdinalIgnoreCase) ? identity.Substring(endpoint.Length + 1) : null;
				var answer = new NameValueCollection { { "openid.ns", Ns } };
				if (p["cancel"] != null)
				{
					answer["openid.mode"] = "cancel";
				}
				else if (identity == IdentifierSelect && string.IsNullOrWhiteSpace(user))
				{
					contentType = "text/html; charset=utf-8";
					body = "<!DOCTYPE html><html><body><h1>Sign in</h1><form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(endpoint) + "\">"
						+ string.Concat(p.AllKeys.Where(k => k != null && k.StartsWith("openid.")).Select(k => "<input type=\"hidden\" name=\"" + HttpUtility.HtmlAttributeEncode(k) + "\" value=\"" + HttpUtility.HtmlAttributeEncode(p[k]) + "\">"))
						+ "<label>User name <input name=\"username\" placeholder=\"user1\" autofocus></label> <button>Sign in</button> <button name=\"cancel\" value=\"1\">Cancel</button></form></body></html>";
					Write(response, status, contentType, body);
					return;
				}
				else if (string.IsNullOrWhiteSpace(user) || user.Contains("/"))
				{
					answer["openid.mode"] = "error";
					answer["openid.error"] = "Not an identifier of this provider: " + identity;
				}
				else
				{
					user = user.Trim();
					byte[] key = Associations.GetOrAdd(Handle, h => NewKey());
					answer["openid.mode"] = "id_res";
					answer["openid.op_endpoint"] = endpoint;
					answer["openid.claimed_id"] = answer["openid.identity"] = endpoint + "/" + user;
					answer["openid.return_to"] = p["openid.return_to"];
					answer["openid.response_nonce"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + Guid.NewGuid().ToString("N").Substring(0, 8);
					answer["openid.assoc_handle"] = Handle;
					if (p["openid.ax.mode"] == "fetch_request")
					{
						answer["openid.ns.ax"] = "http://openid.net/srv/ax/1.0";
						answer["openid.ax.mode"] = "fetch_response";
						answer["openid.ax.type.email"] = "http://axschema.org/contact/email";
						answer["openid.ax.value.email"] = user + "@openid.test";
						answer["openid.ax.type.firstname"] = "http://axschema.org/namePerson/first";
						answer["openid.ax.value.firstname"] = user;
						answer["openid.ax.type.lastname"] = "http://axschema.org/namePerson/last";
						answer["openid.ax.value.lastname"] = "OpenID";
					}
					answer["openid.signed"] = string.Join(",", answer.AllKeys.Where(k => k != "openid.ns").Select(k => k.Substring("openid.".Length)).Concat(new[] { "signed" }));
					answer["openid.sig"] = Sign(key, answer);
				}
				string returnTo = p["openid.return_to"];
				response.RedirectLocation = returnTo + (returnTo.Contains("?") ? "&" : "?")
					+ string.Join("&", answer.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(answer[k])));
				status = 302;
				body = string.Empty;
			}
			else
			{
				status = 400;
				body = "ns:" + Ns + "\nmode:error\nerror:unsupported request\n";
			}
			Write(response, status, contentType, body);
		}

		/// <summary>The signature of the fields that openid.signed names: HMAC-SHA256 of their key-value form, in base 64.</summary>
		private static string Sign(byte[] key, NameValueCollection fields)
		{
			var form = new StringBuilder();
			foreach (string name in (fields["openid.signed"] ?? string.Empty).Split(','))
				form.Append(name).Append(':').Append(fields["openid." + name]).Append('\n');
			using (var hmac = new HMACSHA256(key))
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(form.ToString())));
		}

		private static byte[] NewKey()
		{
			var key = new byte[32];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(key);
			return key;
		}

		private static string Xrds(string type, string endpoint)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xrds:XRDS xmlns:xrds=\"xri://$xrds\" xmlns=\"xri://$xrd*($v*2.0)\"><XRD><Service priority=\"0\"><Type>"
				+ type + "</Type><URI>" + HttpUtility.HtmlEncode(endpoint) + "</URI></Service></XRD></xrds:XRDS>";
		}

		private static void Write(HttpListenerResponse response, int status, string contentType, string body)
		{
			var bytes = Encoding.UTF8.GetBytes(body);
			response.StatusCode = status;
			response.ContentType = contentType;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}
	}
}
