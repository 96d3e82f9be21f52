// Stands in for the landscape's patch-management API (StandIn.UnoApiBaseUri, 127.0.0.1:8195): a bearer caller POSTs a patch deployment for a machine to patch/machines/{name}/deployments and GETs that machine's deployments as {"data":[...]}; and its Neurons bots API: a bearer caller POSTs a bot {"Name":...,"Inputs":[{"Name":...},...]} to bots, GETs bots (id and name of each) and bots/{id}/inputs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatchManagementStandIn
{
	public class PatchManagementModule : IHttpModule
	{
		public static readonly string Prefix = (System.Configuration.ConfigurationManager.AppSettings["StandIn.UnoApiBaseUri"] ?? "http://127.0.0.1:8195").TrimEnd('/') + "/";
		private static readonly object Gate = new object();
		private static HttpListener _listener;
		private static readonly List<JObject> Bots = new List<JObject>();
		/// <summary>
		/// Deployments and bots live only in this process's memory and are lost when it restarts,
		/// while the real service keeps them on its side across restarts.
		/// </summary>
		private static readonly ConcurrentDictionary<string, List<JObject>> Deployments = new ConcurrentDictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);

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
					return;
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
			string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			string bearer = context.Request.Headers["Authorization"] ?? string.Empty;
			// Any non-empty bearer token is accepted here and never checked against an issuer,
			// unlike a real patch-management or bots API, which rejects tokens it did not grant.
			if (!bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || bearer.Substring(7).Trim().Length == 0)
			{
				status = 401;
				body = new { error = "a bearer token is required" };
			}
			else if (path[0] == "bots")
			{
				lock (Bots)
				{
					var bot = path.Length == 3 && path[2] == "inputs" ? Bots.FirstOrDefault(b => (string)b["Id"] == path[1]) : null;
					if (path.Length == 1 && context.Request.HttpMethod == "POST")
					{
						var posted = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
						posted["Id"] = "bot-" + (Bots.Count + 1);
						Bots.Add(posted);
						body = posted;
					}
					else if (path.Length == 1)
						body = Bots.Select(b => new { Id = (string)b["Id"], Name = (string)b["Name"] }).ToList();
					else if (bot != null)
						body = bot["Inputs"] ?? new JArray();
					else
					{
						status = 404;
						body = new { error = "no such bot: " + (path.Length > 1 ? path[1] : "") };
					}
				}
			}
			else if (path.Length != 4 || path[0] != "patch" || path[1] != "machines" || path[3] != "deployments" || path[2].Trim().Length == 0)
			{
				status = 404;
				body = new { error = "no such resource: " + context.Request.Url.AbsolutePath };
			}
			else
			{
				var list = Deployments.GetOrAdd(path[2], m => new List<JObject>());
				lock (list)
				{
					if (context.Request.HttpMethod == "POST")
					{
						string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
						var deployment = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
						using (var sha = SHA1.Create())
							deployment["deploymentId"] = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path[2] + "|" + list.Count + "|" + text))).Replace("-", "").Substring(0, 16);
						deployment["machineName"] = path[2];
						deployment["deploymentStart"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
						list.Add(deployment);
						body = deployment;
					}
					else
						body = new { data = list };
				}
			}
			var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}
}
