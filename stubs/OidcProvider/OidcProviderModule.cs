// Stands in for the tenant's OpenID Connect sign-in server (provider TestOidc, appSetting OidcStandIn.Url, 127.0.0.1:8198): authorize asks only a user name (no password check), token turns the code into an RS256 id_token and an access token for the clients of OidcStandIn.Clients, userinfo answers the user of an access token, jwks publishes the key made at start, logout redirects back.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace OidcProviderStandIn
{
	/// <summary>
	/// Serves the sign-in server on its own HttpListener. Codes and access tokens live only in
	/// memory, and the RSA key and its kid are made once per process. After a restart, /jwks
	/// publishes a new key, so earlier id_tokens no longer verify.
	/// </summary>
	public class OidcProviderModule : IHttpModule
	{
		private static readonly object Gate = new object();
		private static HttpListener _listener;
		private static readonly RSA Key = RSA.Create(2048);
		private static readonly string KeyId = Guid.NewGuid().ToString("N").Substring(0, 16);
		// code -> the authorize request's client_id, redirect_uri, nonce and the user named
		private static readonly ConcurrentDictionary<string, NameValueCollection> Codes = new ConcurrentDictionary<string, NameValueCollection>();
		// access token -> the user it was issued for
		private static readonly ConcurrentDictionary<string, string> AccessTokens = new ConcurrentDictionary<string, string>();

		public void Init(HttpApplication application)
		{
			Start();
		}

		public void Dispose()
		{
		}

		/// <summary>Starts the listener once; when the port is taken, another process's stand-in serves it.</summary>
		public static void Start()
		{
			lock (Gate)
			{
				if (_listener != null || string.IsNullOrEmpty(ConfigurationManager.AppSettings["OidcStandIn.Url"]))
					return;
				var listener = new HttpListener();
				listener.Prefixes.Add(ConfigurationManager.AppSettings["OidcStandIn.Url"]);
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
			string path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
			NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
			NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
			string contentType = "application/json", body;
			int status = 200;
			// There is no .well-known/openid-configuration route, so discovery answers 404 and
			// each endpoint must be configured by hand.
			if (path == "/authorize")
			{
				var p = request.HttpMethod == "POST" ? form : query;
				string user = p["username"] ?? p["login_hint"];
				if (ClientSecret(p["client_id"]) == null || p["response_type"] != null && p["response_type"] != "code" || string.IsNullOrEmpty(p["redirect_uri"]))
				{
					status = 400;
					body = "{\"error\":\"invalid_request\",\"error_description\":\"unknown client_id, or no redirect_uri\"}";
				}
				else if (string.IsNullOrWhiteSpace(user))
				{
					contentType = "text/html; charset=utf-8";
					body = "<!DOCTYPE html><html><body><h1>Sign in</h1><form method=\"post\" action=\"authorize\">"
						+ string.Concat(new[] { "client_id", "redirect_uri", "state", "nonce" }.Select(n => "<input type=\"hidden\" name=\"" + n + "\" value=\"" + HttpUtility.HtmlAttributeEncode(p[n]) + "\">"))
						+ "<label>User name <input name=\"username\" placeholder=\"user1@oidc.test\" autofocus></label> <button>Sign in</button></form></body></html>";
				}
				else
				{
					string code = Guid.NewGuid().ToString("N");
					Codes[code] = new NameValueCollection { { "client_id", p["client_id"] }, { "redirect_uri", p["redirect_uri"] }, { "nonce", p["nonce"] }, { "user", user.Trim() } };
					string target = p["redirect_uri"] + (p["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + code + (p["state"] == null ? "" : "&state=" + Uri.EscapeDataString(p["state"]));
					status = 302;
					response.RedirectLocation = target;
					body = string.Empty;
				}
			}
			else if (path == "/token" && request.HttpMethod == "POST")
			{
				NameValueCollection grant;
				// The client secret is read only from the form body. A client that sends it as
				// HTTP Basic credentials, the OpenID Connect default, gets invalid_client here.
				if (ClientSecret(form["client_id"]) == null || ClientSecret(form["client_id"]) != form["client_secret"])
				{
					status = 401;
					body = "{\"error\":\"invalid_client\"}";
				}
				else if (form["grant_type"] != "authorization_code" || form["code"] == null || !Codes.TryRemove(form["code"], out grant)
					|| grant["client_id"] != form["client_id"] || form["redirect_uri"] != null && grant["redirect_uri"] != form["redirect_uri"])
				{
					status = 400;
					body = "{\"error\":\"invalid_grant\"}";
				}
				else
				{
					var now = DateTime.UtcNow;
					var claims = new ClaimsIdentity(new[] { new Claim("sub", grant["user"]), new Claim("email", grant["user"]) });
					if (!string.IsNullOrEmpty(grant["nonce"]))
						claims.AddClaim(new Claim("nonce", grant["nonce"]));
					var handler = new JwtSecurityTokenHandler { SetDefaultTimesOnTokenCreation = false };
					string idToken = handler.WriteToken(handler.CreateJwtSecurityToken(ConfigurationManager.AppSettings["OidcStandIn.Issuer"] ?? "https://oidc.test/", grant["client_id"],
						claims, now, now.AddMinutes(10), now, new SigningCredentials(new RsaSecurityKey(Key) { KeyId = KeyId }, SecurityAlgorithms.RsaSha256)));
					string accessToken = Guid.NewGuid().ToString("N");
					// Access tokens are never removed, so /userinfo still accepts one after its
					// stated 600 seconds.
					AccessTokens[accessToken] = grant["user"];
					body = JsonConvert.SerializeObject(new { access_token = accessToken, token_type = "Bearer", expires_in = 600, id_token = idToken });
				}
			}
			else if (path == "/userinfo")
			{
				string token = (request.Headers["Authorization"] ?? string.Empty).StartsWith("Bearer ", StringComparison.Ordinal) ? request.Headers["Authorization"].Substring(7) : query["access_token"];
				string user;
				if (token == null || !AccessTokens.TryGetValue(token, out user))
				{
					status = 401;
					body = "{\"error\":\"invalid_token\"}";
				}
				else
				{
					body = JsonConvert.SerializeObject(new { sub = user, email = user });
				}
			}
			else if (path == "/jwks")
			{
				var p = Key.ExportParameters(false);
				body = JsonConvert.SerializeObject(new { keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });
			}
			else if (path == "/logout" && !string.IsNullOrEmpty(query["post_logout_redirect_uri"]))
			{
				status = 302;
				response.RedirectLocation = query["post_logout_redirect_uri"] + (query["state"] == null ? "" : (query["post_logout_redirect_uri"].Contains("?") ? "&" : "?") + "state=" + Uri.EscapeDataString(query["state"]));
				body = string.Empty;
			}
			else if (path == "/logout")
			{
				contentType = "text/html; charset=utf-8";
				body = "<!DOCTYPE html><html><body><p>You are signed out.</p></body></html>";
			}
			else
			{
				status = 404;
				body = "{\"error\":\"no such resource: " + path + "\"}";
			}
			var bytes = Encoding.UTF8.GetBytes(body);
			response.StatusCode = status;
			response.ContentType = contentType;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}

		/// <summary>The secret of a client of OidcStandIn.Clients (id:secret;...), null for an unknown one.</summary>
		private static string ClientSecret(string clientId)
		{
			return (ConfigurationManager.AppSettings["OidcStandIn.Clients"] ?? string.Empty).Split(';').Select(c => c.Split(new[] { ':' }, 2))
				.Where(c => c.Length == 2 && c[0] == clientId).Select(c => c[1]).FirstOrDefault();
		}
	}
}
