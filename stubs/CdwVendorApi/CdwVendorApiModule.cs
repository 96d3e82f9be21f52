// Stands in for the vendor CDW's API hub (OAuth client-credentials token and order creation) that RestAPI/Handlers/VendorIntegrationHandler calls at the token and order URLs of the tenant's VendorIntegrationConfig; answers under /CdwStandIn/ (clients in appSettings "CdwStandIn.Clients", id:secret pairs separated by ';').
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CdwVendorApiStandIn
{
	/// <summary>
	/// Answers token and order requests under /CdwStandIn/ in the ASP.NET pipeline's BeginRequest.
	/// A client id and secret listed in appSettings get a random bearer token, kept in memory for
	/// an hour. An order posted with a live token is checked field by field, and the first failing
	/// field is answered with 400. Each order id keeps one reference, the first being CDW100001,
	/// which is sent back when that id is posted again. Nothing outlives the process.
	/// </summary>
	public class CdwVendorApiModule : IHttpModule
	{
		public const string PathPrefix = "/CdwStandIn/";
		private static readonly ConcurrentDictionary<string, DateTime> Tokens = new ConcurrentDictionary<string, DateTime>();
		private static readonly ConcurrentDictionary<string, string> Orders = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public void Init(HttpApplication application)
		{
			application.BeginRequest += (sender, e) =>
			{
				var context = ((HttpApplication)sender).Context;
				if (context.Request.Path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
				{
					string path = context.Request.Path.Substring(PathPrefix.Length).ToLowerInvariant();
					context.Response.ContentType = "application/json";
					if (path == "token")
						Token(context);
					else if (path == "orders")
						Order(context);
					else
						context.Response.StatusCode = 404;
					((HttpApplication)sender).CompleteRequest();
				}
			};
		}

		public void Dispose()
		{
		}

		private static void Token(HttpContext context)
		{
			string id = context.Request.Form["client_id"], secret = context.Request.Form["client_secret"];
			if ((context.Request.Form["grant_type"] ?? "client_credentials") != "client_credentials")
			{
				Answer(context, 400, new { error = "unsupported_grant_type" });
				return;
			}
			bool known = (ConfigurationManager.AppSettings["CdwStandIn.Clients"] ?? string.Empty)
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Any(c => c == id + ":" + secret);
			if (!known)
			{
				Answer(context, 401, new { error = "invalid_client" });
				return;
			}
			var bytes = new byte[24];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			string token = Convert.ToBase64String(bytes);
			Tokens[token] = DateTime.UtcNow.AddHours(1);
			Answer(context, 200, new { access_token = token, token_type = "Bearer", expires_in = 3600 });
		}

		private static void Order(HttpContext context)
		{
			string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
			DateTime expiry;
			if (!authorization.StartsWith("Bearer ") || !Tokens.TryGetValue(authorization.Substring(7), out expiry) || expiry < DateTime.UtcNow)
			{
				Answer(context, 401, new { StatusCode = "UNAUTHORIZED", StatusMessage = new[] { "Invalid or expired token" } });
				return;
			}
			JObject order;
			using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				order = JObject.Parse(reader.ReadToEnd());
			var header = order["OrderHeader"] as JObject;
			var lines = (order["OrderLines"] as JArray ?? new JArray()).OfType<JObject>().ToList();
			string error = header == null ? Error("is required", ".orderHeader")
				: string.IsNullOrEmpty((string)header["CustomerId"]) ? Error("is required", ".orderHeader.customerId")
				: string.IsNullOrEmpty((string)header["OrderId"]) ? Error("is required", ".orderHeader.orderId")
				: lines.Count == 0 ? Error("is required", ".orderLines")
				: lines.Any(l => string.IsNullOrEmpty((string)l["CDWPartNumber"])) ? Error("is required", ".orderLines.cdwPartNumber")
				: lines.Any(l => (int?)l["Quantity"] <= 0) ? Error("must be greater than 0", ".orderLines.quantity")
				: null;
			if (error != null)
			{
				Answer(context, 400, new { StatusCode = "REJECTED", StatusMessage = new[] { error } });
				return;
			}
			// an order id sent again is the same order: its reference is answered again
			string reference = Orders.GetOrAdd((string)header["OrderId"], id => "CDW" + (100000 + Orders.Count + 1));
			foreach (var line in lines)
				line["CDWOrderReference"] = reference;
			Answer(context, 200, new { StatusCode = "RECEIVED", StatusMessage = new[] { "Order " + reference + " received" }, OrderLineItems = lines });
		}

		private static string Error(string message, string dataPath)
		{
			return JsonConvert.SerializeObject(new { message, dataPath });
		}

		private static void Answer(HttpContext context, int status, object body)
		{
			context.Response.StatusCode = status;
			context.Response.SuppressFormsAuthenticationRedirect = true;
			context.Response.Write(JsonConvert.SerializeObject(body));
		}
	}
}
