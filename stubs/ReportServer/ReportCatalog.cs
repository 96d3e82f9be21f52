// Stands in for the report server (SQL Server Reporting Services, the ReportService2005 SOAP endpoint) behind
// 006_ServiceManager/src/SSRS: its catalog of folders, reports (RDL), data sources, properties and subscriptions,
// kept as files under App_Data/ReportServer (appSetting StandIn.ReportServerRoot overrides the folder).
// Errors come back as SoapExceptions whose detail holds ErrorCode and Message, as the server's do.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Web.Services.Protocols;
using System.Xml;

namespace ReportServerStandIn
{
	public class ReportCatalog
	{
		private const string ItemExtension = ".item";
		private const string SubscriptionFolder = ".subscriptions";
		private static readonly object Sync = new object();
		private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

		public ReportCatalog(string root)
		{
			Root = root;
			Directory.CreateDirectory(Path.Combine(Root, SubscriptionFolder));
		}

		public string Root { get; private set; }

		public static ReportCatalog Open()
		{
			string root = ConfigurationManager.AppSettings["StandIn.ReportServerRoot"];
			if (string.IsNullOrEmpty(root))
			{
				root = HostingEnvironment.IsHosted
					? Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data", "ReportServer") // MapPath is null off a request under Mono
					: Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "ReportServer");
			}

			var catalog = new ReportCatalog(root);
			catalog.ProvisionTenant(ConfigurationManager.AppSettings["StandIn.TenantId"]);
			return catalog;
		}

		// A provisioned tenant has /<tenant>, /<tenant>/Reports and the shared data source /<tenant>/DataSource/SaaSDS.
		public void ProvisionTenant(string tenantId)
		{
			if (string.IsNullOrEmpty(tenantId) || Find("/" + tenantId) != null)
			{
				return;
			}

			CreateItem("/", tenantId, "Folder", false, null);
			CreateItem("/" + tenantId, "Reports", "Folder", false, null);
			CreateItem("/" + tenantId, "DataSource", "Folder", false, null);
			CreateItem("/" + tenantId + "/DataSource", "SaaSDS", "DataSource", false, new Dictionary<string, object> { { "Extension", "SQL" } });
		}

		public static string Combine(string parent, string name)
		{
			return (parent ?? "/").TrimEnd('/') + "/" + name;
		}

		public Dictionary<string, object> Find(string path)
		{
			path = Normalize(path);
			if (path == "/")
			{
				return new Dictionary<string, object> { { "Type", "Folder" }, { "Name", "" }, { "Path", "/" }, { "ID", "" } };
			}

			string file = ItemFile(path);
			lock (Sync)
			{
				return File.Exists(file) ? (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file)) : null;
			}
		}

		public Dictionary<string, object> Get(string path, string type = null)
		{
			var item = Find(path);
			if (item == null || (type != null && !string.Equals((string)item["Type"], type, StringComparison.OrdinalIgnoreCase)))
			{
				throw Fault("rsItemNotFound", string.Format("The item '{0}' cannot be found.", Normalize(path)));
			}

			return item;
		}

		public Dictionary<string, object> CreateItem(string parent, string name, string type, bool overwrite, Dictionary<string, object> values)
		{
			// No length limit is checked here, unlike the report server, which rejects an item
			// path of 260 characters or more with rsItemLengthExceeded.
			if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':', '?', ';', '@', '&', '=', '+', '$', ',', '*', '>', '<', '|', '"' }) >= 0)
			{
				throw Fault("rsInvalidItemName", string.Format("The name of the item '{0}' is not valid.", name));
			}

			Get(parent, "Folder");
			string path = Combine(Normalize(parent), name);
			var existing = Find(path);
			if (existing != null && (!overwrite || !string.Equals((string)existing["Type"], type, StringComparison.OrdinalIgnoreCase)))
			{
				throw Fault("rsItemAlreadyExists", string.Format("The item '{0}' already exists.", path));
			}

			DateTime now = DateTime.UtcNow;
			var item = existing ?? new Dictionary<string, object>
			{
				{ "ID", Guid.NewGuid().ToString() },
				{ "CreationDate", now.ToString("o") },
				{ "Properties", new Dictionary<string, object>() }
			};
			item["Type"] = type;
			item["Name"] = name;
			item["Path"] = path;
			item["ModifiedDate"] = now.ToString("o");
			if (values != null)
			{
				foreach (var value in values)
				{
					item[value.Key] = value.Value;
				}
			}

			Save(item);
			if (type == "Folder")
			{
				Directory.CreateDirectory(ItemFolder(path));
			}

			return item;
		}

		public void Save(Dictionary<string, object> item)
		{
			string file = ItemFile((string)item["Path"]);
			lock (Sync)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, Json.Serialize(item));
			}
		}

		public void Delete(string path)
		{
			Get(path);
			path = Normalize(path);
			lock (Sync)
			{
				File.Delete(ItemFile(path));
				if (Directory.Exists(ItemFolder(path)))
				{
					Directory.Delete(ItemFolder(path), true);
				}

				foreach (var subscription in ListSubscriptions().Where(s => IsUnder((string)s["Report"], path)))
				{
					File.Delete(SubscriptionFile((string)subscription["ID"]));
				}
			}
		}

		public List<Dictionary<string, object>> ListChildren(string path, bool recursive)
		{
			Get(path, "Folder");
			var items = new List<Dictionary<string, object>>();
			string folder = ItemFolder(Normalize(path));
			if (!Directory.Exists(folder))
			{
				return items;
			}

			foreach (string file in Directory.GetFiles(folder, "*" + ItemExtension).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				var item = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
				items.Add(item);
				if (recursive && (string)item["Type"] == "Folder")
				{
					items.AddRange(ListChildren((string)item["Path"], true));
				}
			}

			return items;
		}

		public string SaveSubscription(Dictionary<string, object> subscription)
		{
			if (!subscription.ContainsKey("ID"))
			{
				subscription["ID"] = Guid.NewGuid().ToString();
			}

			subscription["ModifiedDate"] = DateTime.UtcNow.ToString("o");
			lock (Sync)
			{
				File.WriteAllText(SubscriptionFile((string)subscription["ID"]), Json.Serialize(subscription));
			}

			return (string)subscription["ID"];
		}

		public Dictionary<string, object> GetSubscription(string id)
		{
			string file = SubscriptionFile(id);
			lock (Sync)
			{
				if (string.IsNullOrEmpty(id) || !File.Exists(file))
				{
					throw Fault("rsSubscriptionNotFound", string.Format("The subscription '{0}' cannot be found.", id));
				}

				return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
			}
		}

		public void DeleteSubscription(string id)
		{
			GetSubscription(id);
			lock (Sync)
			{
				File.Delete(SubscriptionFile(id));
			}
		}

		public List<Dictionary<string, object>> ListSubscriptions()
		{
			lock (Sync)
			{
				return Directory.GetFiles(Path.Combine(Root, SubscriptionFolder), "*.sub")
					.Select(f => (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(f)))
					.ToList();
			}
		}

		/// <summary>
		/// The detail holds only ErrorCode and Message, whereas the report server's fault detail
		/// also carries fields such as HttpStatus, HelpLink and ProductName.
		/// </summary>
		public static SoapException Fault(string errorCode, string message)
		{
			var document = new XmlDocument();
			XmlElement detail = document.CreateElement(SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
			XmlElement code = document.CreateElement("ErrorCode");
			code.InnerText = errorCode;
			detail.AppendChild(code);
			XmlElement text = document.CreateElement("Message");
			text.InnerText = message;
			detail.AppendChild(text);
			return new SoapException(message, SoapException.ServerFaultCode, "ReportServer", detail);
		}

		public static bool IsUnder(string path, string folder)
		{
			return string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
				|| (path ?? string.Empty).StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
		}

		private static string Normalize(string path)
		{
			path = (path ?? string.Empty).Trim();
			return "/" + path.Trim('/');
		}

		private string ItemFolder(string path)
		{
			return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
				.Aggregate(Root, (dir, part) => Path.Combine(dir, Uri.EscapeDataString(part.ToLowerInvariant())));
		}

		private string ItemFile(string path)
		{
			return ItemFolder(path) + ItemExtension;
		}

		private string SubscriptionFile(string id)
		{
			return Path.Combine(Root, SubscriptionFolder, Uri.EscapeDataString(id.Trim().ToLowerInvariant()) + ".sub");
		}
	}
}
