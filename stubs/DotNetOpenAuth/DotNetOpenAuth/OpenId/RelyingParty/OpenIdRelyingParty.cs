// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.OpenIdRelyingParty.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using DotNetOpenAuth.OpenId;
using DotNetOpenAuth.OpenId.Extensions.AttributeExchange;

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	/// <summary>
	/// Verifies the OpenID 2.0 assertion that a request carries: a positive assertion (id_res) whose return_to is this
	/// request, whose nonce is fresh and new, whose provider the claimed identifier's discovery names and whose signature
	/// the provider confirms (direct verification, check_authentication) is authenticated, with its signed attribute
	/// exchange answer; a cancel is canceled, any other is failed. A request without an OpenID response has none.
	/// </summary>
	public class OpenIdRelyingParty : IDisposable
	{
		public OpenIdRelyingParty()
			: this(null)
		{
		}

		public OpenIdRelyingParty(IOpenIdApplicationStore applicationStore)
		{
			// This stub keeps the store but never reads it, while the library keeps its
			// associations and used nonces there; nonces here go to the static dictionary instead.
			ApplicationStore = applicationStore;
		}

		public IOpenIdApplicationStore ApplicationStore { get; private set; }

		public IAuthenticationResponse GetResponse()
		{
			var context = HttpContext.Current;
			if (context == null)
			{
				throw new InvalidOperationException("No HTTP request is available.");
			}

			return GetResponse(new HttpRequestWrapper(context.Request));
		}

		public IAuthenticationResponse GetResponse(HttpRequestBase request)
		{
			NameValueCollection fields = request.HttpMethod == "POST" ? request.Form : request.QueryString;
			var mode = fields["openid.mode"];
			if (string.IsNullOrEmpty(mode))
			{
				return null;
			}

			if (mode == "cancel")
			{
				return new NegativeAuthenticationResponse();
			}

			try
			{
				// Every mode but id_res, setup_needed included, fails here, whereas the library
				// answers setup_needed with SetupRequired.
				if (mode != "id_res")
				{
					throw new InvalidOperationException("The provider answered " + mode + (fields["openid.error"] == null ? "" : ": " + fields["openid.error"]));
				}
				Verify(fields, request.Url);
				return new PositiveAuthenticationResponse(fields["openid.claimed_id"], FetchResponseOf(fields));
			}
			catch (Exception ex)
			{
				return new FailedAuthenticationResponse(ex);
			}
		}

		private static readonly ConcurrentDictionary<string, DateTime> UsedNonces = new ConcurrentDictionary<string, DateTime>();
		private static readonly TimeSpan MaximumMessageAge = TimeSpan.FromMinutes(5);

		/// <summary>
		/// This stub checks the signature only by check_authentication, unlike the library, which
		/// uses a stored association when it has one.
		/// </summary>
		private static void Verify(NameValueCollection fields, Uri requestUrl)
		{
			if (fields["openid.ns"] != Ns)
				throw new InvalidOperationException("Not an OpenID 2.0 message");
			var signed = (fields["openid.signed"] ?? string.Empty).Split(',');
			if (new[] { "op_endpoint", "return_to", "response_nonce", "assoc_handle", "claimed_id", "identity" }.Any(f => !signed.Contains(f)))
				throw new InvalidOperationException("The assertion does not sign its endpoint, return_to, nonce, association and identifiers");

			// the assertion was made for this request: its return_to is this URL, with the same parameters
			var returnTo = new Uri(fields["openid.return_to"]);
			var query = HttpUtility.ParseQueryString(requestUrl.Query);
			var expected = HttpUtility.ParseQueryString(returnTo.Query);
			if (!string.Equals(returnTo.GetLeftPart(UriPartial.Path), requestUrl.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase)
				|| expected.AllKeys.Any(k => k != null && query[k] != expected[k]))
				throw new InvalidOperationException("The assertion's return_to is not this request");

			// a fresh nonce, used once
			string nonce = fields["openid.response_nonce"];
			if (nonce == null || nonce.Length < 20 || !DateTime.TryParseExact(nonce.Substring(0, 20), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime issued)
				|| (DateTime.UtcNow - issued).Duration() > MaximumMessageAge)
				throw new InvalidOperationException("The assertion's nonce is missing or too old");
			foreach (var old in UsedNonces.Where(n => n.Value < DateTime.UtcNow - MaximumMessageAge).ToArray())
				UsedNonces.TryRemove(old.Key, out _);
			if (!UsedNonces.TryAdd(fields["openid.op_endpoint"] + " " + nonce, issued))
				throw new InvalidOperationException("The assertion was used before");

			// the provider is the one that the claimed identifier names for sign-on
			string claimed = fields["openid.claimed_id"], endpoint = fields["openid.op_endpoint"];
			if (claimed != fields["openid.identity"] || !string.Equals(DiscoverEndpoint(claimed), endpoint, StringComparison.Ordinal))
				throw new InvalidOperationException("The claimed identifier " + claimed + " does not name the provider " + endpoint);

			// the provider confirms the signature
			var check = new StringBuilder();
			foreach (string key in fields.AllKeys.Where(k => k != null && k.StartsWith("openid.", StringComparison.Ordinal)))
				check.Append(check.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(key)).Append('=')
					.Append(Uri.EscapeDataString(key == "openid.mode" ? "check_authentication" : fields[key]));
			string answer;
			using (var client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
				answer = client.UploadString(endpoint, check.ToString());
			}
			if (!answer.Split('\n').Any(l => l.Trim() == "is_valid:true"))
				throw new InvalidOperationException("The provider did not confirm the assertion's signature");
		}

		/// <summary>The sign-on endpoint that the identifier's XRDS document names.</summary>
		private static string DiscoverEndpoint(string identifier)
		{
			// This stub reads only an XRDS reply from the identifier's own URL, but the library
			// also follows the Yadis location header and HTML link tags.
			var request = (HttpWebRequest)WebRequest.Create(identifier);
			request.Accept = "application/xrds+xml";
			using (var response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				XNamespace xrd = "xri://$xrd*($v*2.0)";
				return XDocument.Parse(reader.ReadToEnd()).Descendants(xrd + "Service")
					.Where(s => s.Elements(xrd + "Type").Any(e => e.Value == "http://specs.openid.net/auth/2.0/signon"))
					.Select(s => (string)s.Element(xrd + "URI")).FirstOrDefault();
			}
		}

		/// <summary>The attribute exchange answer among the signed fields.</summary>
		private static FetchResponse FetchResponseOf(NameValueCollection fields)
		{
			var signed = fields["openid.signed"].Split(',');
			string alias = fields.AllKeys.Where(k => k != null && k.StartsWith("openid.ns.", StringComparison.Ordinal) && fields[k] == AttributeExchangeNs)
				.Select(k => k.Substring("openid.ns.".Length)).FirstOrDefault(a => signed.Contains("ns." + a));
			if (alias == null || fields["openid." + alias + ".mode"] != "fetch_response")
				return null;
			var response = new FetchResponse();
			string typePrefix = alias + ".type.";
			foreach (string name in signed.Where(s => s.StartsWith(typePrefix, StringComparison.Ordinal)))
			{
				string attribute = name.Substring(typePrefix.Length);
				var values = signed.Contains(alias + ".value." + attribute) ? new[] { fields["openid." + alias + ".value." + attribute] } : new string[0];
				response.Attributes.Add(new AttributeValues(fields["openid." + name], values));
			}
			return response;
		}

		private const string Ns = "http://specs.openid.net/auth/2.0";
		private const string AttributeExchangeNs = "http://openid.net/srv/ax/1.0";

		public void Dispose()
		{
		}
	}
}
