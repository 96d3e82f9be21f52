// Stands in for the trusted-agent service (the appSetting TrustedAgentService_Endpoint), a separate server that keeps the
// tenants' trusted agents: their connection to the agent hub, the events they report and the LDAP agent policies pushed to
// them. The program calls it over HTTP with the caller's session key as Authorization (TAAuthHelper,
// TrustedAgentedIntegrationHelper, AgentPolicyIntegrationHelper). This module, named in web.config, starts an HTTP listener
// at that address (127.0.0.1:8197) that keeps per tenant the hub connection requests, the events (each toggle and each
// pushed policy is one) and the policies, in memory, and answers as that service's API does. Its LDAP calls bind to the
// directory of the policy named (messageId / RecId); a sync posts the entries found to the tenant (StandIn.TenantBaseUrl).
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

namespace TrustedAgentServiceStandIn
{
	public class TrustedAgentServiceModule : IHttpModule
	{
		public static readonly string Prefix = (System.Configuration.ConfigurationManager.AppSettings["TrustedAgentService_Endpoint"] ?? "http://127.0.0.1:8197").TrimEnd('/') + "/";
		public static readonly string TenantBaseUrl = System.Configuration.ConfigurationManager.AppSettings["StandIn.TenantBaseUrl"] ?? "http://127.0.0.1:8080/";
		private static readonly object Gate = new object();
		private static HttpListener _listener;
		private static readonly ConcurrentDictionary<string, Tenant> Tenants = new ConcurrentDictionary<string, Tenant>(StringComparer.OrdinalIgnoreCase);

		private sealed class Tenant
		{
			public readonly ConcurrentDictionary<string, bool> Requests = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			public readonly List<JObject> Events = new List<JObject>();
			public readonly List<JObject> Policies = new List<JObject>();
			public bool Connected;
		}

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
				catch (HttpListenerException)
				{
					return;
				}
				catch (System.Net.Sockets.SocketException)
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
			int status;
			object body;
			try
			{
				string key = context.Request.Headers["Authorization"];
				string tenantId = string.IsNullOrEmpty(key) || key.IndexOf('#') <= 0 ? null : key.Substring(0, key.IndexOf('#')).Trim();
				if (tenantId == null)
				{
					status = 401;
					body = "Authorization (a session key) is required.";
				}
				else
				{
					string text;
					using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
					{
						text = reader.ReadToEnd();
					}
					Route(Tenants.GetOrAdd(tenantId, t => new Tenant()), key, context.Request.HttpMethod, context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant(),
						context.Request.QueryString, text, out status, out body);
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

		private static void Route(Tenant tenant, string key, string method, string path, System.Collections.Specialized.NameValueCollection query, string text, out int status, out object body)
		{
			lock (tenant)
			{
				status = 200;
				switch (method + " " + path)
				{
					case "POST /api/trustedagenthub/toggleenginehubconnection":
						bool connect;
						if (!bool.TryParse((text ?? string.Empty).Trim().Trim('"'), out connect))
						{
							status = 400;
							body = "The body must be true or false.";
							return;
						}
						string refId = Guid.NewGuid().ToString("N").ToUpperInvariant();
						tenant.Connected = connect;
						tenant.Requests[refId] = connect;
						AddEvent(tenant, connect ? "HubConnected" : "HubDisconnected", "Agent hub connection " + (connect ? "opened" : "closed"));
						body = refId;
						return;
					case "GET /api/trustedagenthub/getengineauthconnectionstatus":
						bool requested;
						if (!tenant.Requests.TryGetValue(query["refId"] ?? string.Empty, out requested))
						{
							status = 404;
							body = "Unknown request " + query["refId"];
							return;
						}
						body = new { RefId = query["refId"], Requested = requested, Connected = tenant.Connected, Status = tenant.Connected ? "Connected" : "Disconnected" };
						return;
					case "GET /api/trustedagentevent":
						int page, size;
						page = int.TryParse(query["pageNumber"], out page) && page > 0 ? page : 1;
						size = int.TryParse(query["pageSize"], out size) && size > 0 ? size : 10;
						if (tenant.Events.Count == 0)
						{
							status = 204;
							body = null;
							return;
						}
						body = new { TotalCount = tenant.Events.Count, PageNumber = page, PageSize = size, Events = tenant.Events.AsEnumerable().Reverse().Skip((page - 1) * size).Take(size).ToList() };
						return;
					case "POST /api/agentpolicy/pushldapsettings":
						var settings = string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text);
						if (settings == null || !settings.Properties().Any())
						{
							status = 400;
							body = "The LDAP settings of the policy are empty.";
							return;
						}
						// settings naming a policy (id or policyId, as the program's update sends them) replace that policy's
						string updatedId = (string)settings.GetValue("id", StringComparison.OrdinalIgnoreCase) ?? (string)settings.GetValue("policyId", StringComparison.OrdinalIgnoreCase);
						var policy = updatedId == null ? null : tenant.Policies.FirstOrDefault(p => string.Equals((string)p["PolicyId"], updatedId, StringComparison.OrdinalIgnoreCase));
						if (updatedId != null && policy == null)
						{
							status = 404;
							body = "Policy " + updatedId + " not found";
							return;
						}
						if (policy == null)
						{
							policy = new JObject { ["PolicyId"] = Guid.NewGuid().ToString("N").ToUpperInvariant(), ["Status"] = "Pushed", ["PushedAt"] = DateTime.UtcNow };
							tenant.Policies.Add(policy);
						}
						else
						{
							policy["Status"] = "Updated";
							policy["UpdatedAt"] = DateTime.UtcNow;
						}
						policy["Settings"] = settings;
						AddEvent(tenant, "Policy" + policy["Status"], "LDAP agent policy " + policy["PolicyId"] + " " + ((string)policy["Status"]).ToLowerInvariant());
						body = policy;
						return;
					case "GET /api/agentpolicy/getldappolicystatus":
						if (tenant.Policies.Count == 0)
						{
							status = 204;
							body = null;
							return;
						}
						body = tenant.Policies;
						return;
					case "GET /api/agentpolicy/getpolicybyid":
						var found = tenant.Policies.FirstOrDefault(p => string.Equals((string)p["PolicyId"], query["policyId"], StringComparison.OrdinalIgnoreCase));
						status = found == null ? 404 : 200;
						body = found ?? (object)("Policy " + query["policyId"] + " not found");
						return;
					case "GET /api/ldap/testconnection":
						// the agent binds to the directory of the pushed policy (messageId) with the policy's server, user and password
						var tested = tenant.Policies.FirstOrDefault(p => string.Equals((string)p["PolicyId"], query["messageId"], StringComparison.OrdinalIgnoreCase));
						if (tested == null)
						{
							status = 404;
							body = "Policy " + query["messageId"] + " not found";
							return;
						}
						Func<string, string> setting = n => (string)((JObject)tested["Settings"]).GetValue(n, StringComparison.OrdinalIgnoreCase);
						try
						{
							using (var ldap = new System.DirectoryServices.Protocols.LdapConnection(setting("server")) { AuthType = System.DirectoryServices.Protocols.AuthType.Basic })
							{
								ldap.Bind(new NetworkCredential(setting("userName"), setting("password")));
							}
							body = new { MessageId = query["messageId"], Success = true, Message = "Connected to " + setting("server") };
						}
						catch (Exception ex)
						{
							body = new { MessageId = query["messageId"], Success = false, Message = ex.Message };
						}
						return;
					case "GET /api/ldap/supportedcontrols":
					case "GET /api/ldap/entries":
					case "GET /api/ldap/entryproperties":
					case "GET /api/ldap/directoryobjects":
					case "GET /api/ldap/previewdata":
					case "POST /api/ldap/recordproperties":
					case "POST /api/ldap/sync":
						// the agent works on the directory of the pushed policy named by messageId (RecordProperties: MessageId, Sync: RecId)
						var request = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
						string policyId = query["messageId"] ?? (string)request.GetValue("MessageId", StringComparison.OrdinalIgnoreCase) ?? (string)request.GetValue("RecId", StringComparison.OrdinalIgnoreCase);
						var named = tenant.Policies.FirstOrDefault(p => string.Equals((string)p["PolicyId"], policyId, StringComparison.OrdinalIgnoreCase));
						if (named == null)
						{
							status = 404;
							body = "Policy " + policyId + " not found";
							return;
						}
						try
						{
							body = Directory(key, path.Substring("/api/ldap/".Length), policyId, (JObject)named["Settings"], request);
						}
						catch (System.DirectoryServices.Protocols.DirectoryException ex)
						{
							body = new { MessageId = policyId, Success = false, Message = ex.Message };
						}
						return;
					default:
						status = 404;
						body = "No such operation: " + method + " " + path;
						return;
				}
			}
		}

		private static readonly string AgentId = Guid.NewGuid().ToString("N").ToUpperInvariant();

		/// <summary>Binds with the policy's server, user and password and does the operation; a sync posts its entries back to the tenant.</summary>
		private static object Directory(string key, string operation, string policyId, JObject settings, JObject request)
		{
			Func<string, string> setting = n => (string)settings.GetValue(n, StringComparison.OrdinalIgnoreCase);
			Func<JObject, string, JToken> field = (o, n) => o == null ? null : o.GetValue(n, StringComparison.OrdinalIgnoreCase); // RestSharp sends camelCase
			using (var ldap = new System.DirectoryServices.Protocols.LdapConnection(setting("server")) { AuthType = System.DirectoryServices.Protocols.AuthType.Basic })
			{
				ldap.Bind(new NetworkCredential(setting("userName"), setting("password")));
				Func<string, string, System.DirectoryServices.Protocols.SearchScope, string[], List<System.DirectoryServices.Protocols.SearchResultEntry>> search = (dn, filter, scope, attributes) =>
					((System.DirectoryServices.Protocols.SearchResponse)ldap.SendRequest(new System.DirectoryServices.Protocols.SearchRequest(dn, filter, scope, attributes)))
						.Entries.Cast<System.DirectoryServices.Protocols.SearchResultEntry>().ToList();
				var subtree = System.DirectoryServices.Protocols.SearchScope.Subtree;
				string baseDn = setting("baseDn") ?? string.Empty, filters = setting("filters") ?? "(objectClass=person)";
				switch (operation)
				{
					case "supportedcontrols":
						var root = search(string.Empty, "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.Base, new[] { "supportedControl" }).Single();
						return new { MessageId = policyId, Success = true, SupportedControls = Entry(root).Attributes.Values.SelectMany(v => v).ToList() };
					case "entries":
						return new { MessageId = policyId, Success = true, Entries = search(baseDn, filters, subtree, new string[0]).Select(Entry).ToList() };
					case "entryproperties":
						return new { MessageId = policyId, Success = true, Properties = search(baseDn, filters, subtree, new string[0]).SelectMany(e => Entry(e).Attributes.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList() };
					case "directoryobjects":
						return new { MessageId = policyId, Success = true, DirectoryObjects = search(baseDn, "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.OneLevel, new[] { "objectClass" }).Select(Entry).ToList() };
					case "previewdata":
						// the first entries the sync would take, one row each: the DN and every attribute (values joined by ';')
						return new
						{
							MessageId = policyId, Success = true,
							Rows = search(baseDn, filters, subtree, new string[0]).Take(10).Select(Entry).Select(e => new Dictionary<string, string>(e.Attributes.ToDictionary(a => a.Key, a => string.Join(";", a.Value))) { ["DistinguishedName"] = e.DistinguishedName }).ToList()
						};
					case "recordproperties":
						var properties = field(request, "Properties") == null ? new string[0] : field(request, "Properties").ToObject<string[]>();
						return new { MessageId = policyId, Success = true, Entry = Entry(search((string)field(request, "DistinguishedName"), "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.Base, properties).Single()) };
					default:
						// sync: the node and filter of the request (its Ldapfilter, else the configuration's JSON), else the policy's
						var json = JObject.Parse((string)field(request, "RequestJson") ?? "{}");
						Func<string, string, string> pick = (name, fallback) => new[] { (string)field(field(request, "Ldapfilter") as JObject, name), (string)json[name == "Node" ? "baseDn" : "filters"], fallback }.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;
						string node = pick("Node", baseDn), filter = pick("Filters", filters);
						if (!string.IsNullOrEmpty((string)json["excludedFilters"]))
						{
							filter = "(&" + filter + "(!" + (string)json["excludedFilters"] + "))";
						}
						var found = search(node, filter, subtree, new string[0]);
						// the directory settings the tenant keeps only in the policy (api/rest/ldapsettings/save blanks them), without the password
						foreach (var name in new[] { "server", "userName", "AuthType", "EncryptionMethod", "openLdap" })
						{
							if (string.IsNullOrEmpty((string)json[name]) && setting(name) != null)
							{
								json[name] = setting(name);
							}
						}
						json["baseDn"] = node;
						var result = new
						{
							RefId = (string)field(request, "RecId"), TrustedAgentId = AgentId, RequestJson = json.ToString(Formatting.None),
							SyncResult = JsonConvert.SerializeObject(new Dictionary<string, object> { [node] = found.Select(Entry).ToList() })
						};
						string tenantUrl = TenantBaseUrl.TrimEnd('/') + "/api/rest/ldap/syncresponse";
						using (var client = new System.Net.Http.HttpClient())
						using (var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, tenantUrl) { Content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8, "application/json") })
						{
							message.Headers.TryAddWithoutValidation("Authorization", key);
							var answer = client.SendAsync(message).Result;
							return new { MessageId = policyId, Success = answer.IsSuccessStatusCode, Count = found.Count, Message = "The tenant answered " + (int)answer.StatusCode + " " + answer.Content.ReadAsStringAsync().Result };
						}
				}
			}
		}

		private sealed class DirectoryEntry
		{
			public string DistinguishedName;
			public Dictionary<string, List<string>> Attributes;
		}

		private static DirectoryEntry Entry(System.DirectoryServices.Protocols.SearchResultEntry entry)
		{
			return new DirectoryEntry
			{
				DistinguishedName = entry.DistinguishedName,
				Attributes = entry.Attributes.Values.Cast<System.DirectoryServices.Protocols.DirectoryAttribute>().Where(a => !a.Name.Equals("userPassword", StringComparison.OrdinalIgnoreCase))
					.ToDictionary(a => a.Name, a => a.GetValues(typeof(string)).Cast<string>().ToList(), StringComparer.OrdinalIgnoreCase)
			};
		}

		private static void AddEvent(Tenant tenant, string type, string message)
		{
			tenant.Events.Add(new JObject { ["EventId"] = tenant.Events.Count + 1, ["EventType"] = type, ["Message"] = message, ["CreatedAt"] = DateTime.UtcNow });
		}
	}
}
