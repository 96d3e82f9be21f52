// Stands in for the Neurons ticket-classification API at the workflow service's address (127.0.0.1:8196, setting StandIn.NeuronsFieldsURL): a caller with a bearer JSON web token that has not expired POSTs its client's classified tickets to api/ticketclassification/tickets and GETs api/ticketclassification/fields, the fields those tickets are classified by (all but the Subject they are classified from), as {"Fields":[...]}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NeuronsStandIn
{
	public static class NeuronsTicketClassificationApi
	{
		private static readonly ConcurrentDictionary<string, List<JObject>> Tickets = new ConcurrentDictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Answers api/ticketclassification/{operation} for the client that the bearer token names; the status code.</summary>
		public static int Answer(HttpListenerRequest request, string[] path, out object body)
		{
			string client = Client(request.Headers["Authorization"]);
			string operation = path.Length == 3 ? path[2].ToLowerInvariant() : string.Empty;
			if (client == null)
			{
				body = "Not Authorized";
				return 401;
			}
			var tickets = Tickets.GetOrAdd(client, c => new List<JObject>());
			lock (tickets)
			{
				if (request.HttpMethod == "POST" && operation == "tickets")
				{
					using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
					{
						tickets.AddRange(JArray.Parse(reader.ReadToEnd()).Children<JObject>());
					}
					body = tickets.Count;
					return 200;
				}
				if (request.HttpMethod == "GET" && operation == "fields")
				{
					body = new { Fields = tickets.SelectMany(t => t.Properties()).Select(p => p.Name)
						.Where(n => !n.Equals("Subject", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
					return 200;
				}
			}
			body = "No such operation: " + request.HttpMethod + " " + request.Url.AbsolutePath;
			return 404;
		}

		// the client_id of a bearer JSON web token whose "exp" is still ahead; null otherwise
		private static string Client(string authorization)
		{
			string[] parts = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim().Split('.') : new string[0];
			if (parts.Length != 3)
			{
				return null;
			}
			string payload = parts[1].Replace('-', '+').Replace('_', '/');
			var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
			long? exp = (long?)claims["exp"];
			return exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? (string)claims["client_id"] : null;
		}
	}
}
