// Stands in for the Neurons workflow service (the appSetting NeuronService_Endpoint), a separate server of the landscape
// that runs Neurons workflows on the tenant's records. The program calls it over HTTP with the caller's session key as
// Authorization (HEAT.WebUI.NeuronWorkflowHelpers.NeuronWorkflowIntegration). This module, named in web.config, starts an
// HTTP listener at that address (127.0.0.1:8196) that takes the workflow events of each tenant, runs each at once (its
// status becomes Completed), answers a record's events with their status and the tenant's workflows that have events;
// api/ticketclassification/* is the ticket-classification API (NeuronsTicketClassificationApi).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NeuronsStandIn
{
	public class NeuronsWorkflowServiceModule : IHttpModule
	{
		public static readonly string Prefix = (System.Configuration.ConfigurationManager.AppSettings["NeuronService_Endpoint"] ?? "http://127.0.0.1:8196").TrimEnd('/') + "/";
		private static readonly object Gate = new object();
		private static HttpListener _listener;
		private static readonly ConcurrentDictionary<string, List<JObject>> Events = new ConcurrentDictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);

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
				if (_listener != null)
				{
					return;
				}
				var listener = new HttpListener();
				listener.Prefixes.Add(Prefix);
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
			int status = 200;
			object body;
			try
			{
				string key = context.Request.Headers["Authorization"];
				string tenantId = string.IsNullOrEmpty(key) || key.IndexOf('#') <= 0 ? null : key.Substring(0, key.IndexOf('#')).Trim();
				string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
				string operation = path.Length >= 3 ? path[2].ToLowerInvariant() : string.Empty;
				if (path.Length >= 2 && path[1].Equals("ticketclassification", StringComparison.OrdinalIgnoreCase))
				{
					status = NeuronsTicketClassificationApi.Answer(context.Request, path, out body);
				}
				else if (tenantId == null)
				{
					status = 401;
					body = "Authorization (a session key) is required.";
				}
				else
				{
					var events = Events.GetOrAdd(tenantId, t => new List<JObject>());
					lock (events)
					{
						if (context.Request.HttpMethod == "POST" && operation == "createevent")
						{
							string text;
							using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
							{
								text = reader.ReadToEnd();
							}
							var model = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
							var missing = new[] { "WorkflowId", "BusinessObjectName", "RecId" }.Where(f => string.IsNullOrWhiteSpace((string)model[f])).ToList();
							if (missing.Count > 0)
							{
								status = 400;
								body = new { message = "Required fields are missing: " + string.Join(", ", missing) };
							}
							else
							{
								model["EventId"] = Guid.NewGuid().ToString("N").ToUpperInvariant();
								model["Status"] = "Completed";
								model["CreatedDateTime"] = DateTime.UtcNow;
								events.Add(model);
								body = (string)model["EventId"];
							}
						}
						else if (context.Request.HttpMethod == "GET" && operation == "getworkflowstatus" && path.Length >= 5)
						{
							var found = events.Where(e => string.Equals((string)e["BusinessObjectName"], path[3], StringComparison.OrdinalIgnoreCase)
								&& string.Equals((string)e["RecId"], path[4], StringComparison.OrdinalIgnoreCase)).ToList();
							status = found.Count == 0 ? 204 : 200;
							body = found;
						}
						else if (context.Request.HttpMethod == "GET" && operation == "getactiveworkflows")
						{
							body = events.GroupBy(e => (string)e["WorkflowId"], StringComparer.OrdinalIgnoreCase)
								.Select(g => new { WorkflowId = g.Key, Events = g.Count(), LastEvent = g.Max(e => (DateTime)e["CreatedDateTime"]) }).ToList();
						}
						else
						{
							status = 404;
							body = "No such operation: " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
						}
					}
				}
			}
			catch (Exception ex)
			{
				status = 500;
				body = ex.Message;
			}

			context.Response.StatusCode = status;
			if (status != 204)
			{
				var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			}
			context.Response.Close();
		}
	}
}
