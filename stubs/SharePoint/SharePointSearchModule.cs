// Stands in for a SharePoint site's search web service (_vti_bin/search.asmx, SOAP Status/Query/GetSearchMetadata) at 127.0.0.1:8194: each site keeps the documents POSTed to <site>/_standin/documents ({"title","url","text"}) and a Query answers those holding every query word.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
	public class SharePointSearchModule : IHttpModule
	{
		public const string Prefix = "http://127.0.0.1:8194/";
		private static readonly XNamespace Search = "urn:Microsoft.Search";
		private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly object Gate = new object();
		private static HttpListener _listener;
		private static readonly ConcurrentDictionary<string, List<JObject>> Sites = new ConcurrentDictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);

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
			string path = context.Request.Url.AbsolutePath.TrimEnd('/');
			string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			int status = 200;
			string body;
			if (context.Request.HttpMethod == "POST" && path.EndsWith("/_standin/documents", StringComparison.OrdinalIgnoreCase))
			{
				var documents = Sites.GetOrAdd(path.Substring(0, path.Length - "/_standin/documents".Length), s => new List<JObject>());
				lock (documents)
					documents.Add(JObject.Parse(text));
				body = "{\"count\":" + documents.Count + "}";
			}
			else if (context.Request.HttpMethod == "POST" && path.EndsWith("/_vti_bin/search.asmx", StringComparison.OrdinalIgnoreCase))
			{
				List<JObject> documents;
				Sites.TryGetValue(path.Substring(0, path.Length - "/_vti_bin/search.asmx".Length), out documents);
				XElement call = XDocument.Parse(text).Descendants(Soap + "Body").Elements().First();
				string method = call.Name.LocalName;
				object result;
				// Only these three SOAP methods are answered, and GetSearchMetadata lists just
				// TITLE, PATH and RANK, whereas a SharePoint site reports the properties of its
				// own search schema.
				if (method == "Status")
					result = "ONLINE";
				else if (method == "Query")
					result = Query(XDocument.Parse(call.Element(Search + "queryXml").Value), documents ?? new List<JObject>()).ToString(SaveOptions.DisableFormatting);
				else if (method == "GetSearchMetadata")
					result = new[] { "TITLE", "PATH", "RANK" }.Select(n => new XElement("Properties", new XElement("Name", n), new XElement("Type", n == "RANK" ? "Int64" : "String")));
				else
				{
					status = 500;
					result = null;
				}
				body = new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", result == null
					? new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Unknown method " + method))
					: new XElement(Search + (method + "Response"), new XElement(Search + (method + "Result"), result))))).ToString(SaveOptions.DisableFormatting);
			}
			else
			{
				status = 404;
				body = "no such resource: " + path;
			}
			var bytes = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.ContentType = body.StartsWith("<") ? "text/xml; charset=utf-8" : "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		/// <summary>Answers a QueryPacket: the documents whose title or text hold every word, most mentions first, in the asked range.</summary>
		private static XElement Query(XDocument packet, List<JObject> documents)
		{
			Func<string, string> read = name => packet.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
			string[] words = (read("QueryText") ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			int startAt, count;
			startAt = int.TryParse(read("StartAt"), out startAt) && startAt > 0 ? startAt : 1;
			count = int.TryParse(read("Count"), out count) && count > 0 ? count : 10;
			List<JObject> found;
			lock (documents)
				found = documents.Select(d => new { d, rank = words.Sum(w => Mentions((string)d["title"], w) * 2 + Mentions((string)d["text"], w)) })
					.Where(x => words.Length > 0 && words.All(w => Mentions((string)x.d["title"], w) + Mentions((string)x.d["text"], w) > 0))
					.OrderByDescending(x => x.rank).Select(x => { var d = (JObject)x.d.DeepClone(); d["rank"] = x.rank; return d; }).ToList();
			XNamespace response = "urn:Microsoft.Search.Response", document = "urn:Microsoft.Search.Response.Document";
			var page = found.Skip(startAt - 1).Take(count).ToList();
			return new XElement(response + "ResponsePacket", new XAttribute("revision", "1.0"),
				new XElement(response + "Response",
					new XElement(response + "Range",
						new XElement(response + "StartAt", startAt),
						new XElement(response + "Count", page.Count),
						new XElement(response + "TotalAvailable", found.Count),
						new XElement(response + "Results", page.Select(d => new XElement(document + "Document",
							new XElement(document + "Title", (string)d["title"]),
							new XElement(document + "Action", new XElement(document + "LinkUrl", (string)d["url"])),
							new XElement(document + "Properties",
								Property(document, "TITLE", "String", (string)d["title"]),
								Property(document, "PATH", "String", (string)d["url"]),
								Property(document, "RANK", "Int64", (string)d["rank"])))))),
					new XElement(response + "Status", found.Count == 0 ? "ERROR_NO_RESULTS_FOUND" : "SUCCESS")));
		}

		private static XElement Property(XNamespace ns, string name, string type, string value)
		{
			return new XElement(ns + "Property", new XElement(ns + "Name", name), new XElement(ns + "Type", type), new XElement(ns + "Value", value));
		}

		/// <summary>
		/// Counts case-insensitive substring hits, so a word also matches inside longer words
		/// ("log" in "catalog"). Rank is twice the title hits plus the text hits: one title hit and
		/// three text hits give 5. SharePoint's own index matches whole words and ranks results by
		/// its own relevance model.
		/// </summary>
		private static int Mentions(string text, string word)
		{
			int n = 0;
			for (int i = (text ?? string.Empty).IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(word, i + word.Length, StringComparison.OrdinalIgnoreCase))
				n++;
			return n;
		}
	}
}
