/*
 * HTTP handler that streams <Id>.xml from Dashboard/data/SelfService, with Id defaulting to
 * "default", and can also turn such a file into an RSS 2.0 feed string.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel.Syndication;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Linq;
using SaaS.Shared.IO;

namespace SaaS.WebUI.Dashboard
{
    [System.Web.Services.WebServiceBinding(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]
    public class rss : IHttpHandler
    {
        /// <summary>
        /// Resolved once per process, so every request shares this root folder.
        /// </summary>
        private static readonly string TopLevelFolder = RestrictivePathUtility.GetFullPathForFolder(HostingEnvironment.MapPath("~/Dashboard/data/SelfService"));
        public void ProcessRequest(HttpContext context)
        {
            sendXML(context, context.Request.Params["Id"] ?? "default");
        }

        public static void sendXML(HttpContext context, string Id)
        {
            // For Id "news" this gives TopLevelFolder plus "news.xml".
            string fileName = RestrictivePathUtility.Combine(TopLevelFolder, Id + ".xml");
            // A missing file returns before any headers are set, leaving the response empty.
            if (!File.Exists(fileName)) { return; }

            context.Response.ContentType = "text/xml";
            context.Response.ContentEncoding = Encoding.UTF8;
            // Expires 120 seconds from now; public cacheability lets shared caches keep it.
            context.Response.Cache.SetExpires(System.DateTime.Now.AddSeconds(120));
            context.Response.Cache.SetCacheability(HttpCacheability.Public);

            context.Response.TransmitFile(fileName);
        }

        public static string getStream(string Id, System.Uri uri)
        {
            string path = HostingEnvironment.MapPath("~/Dashboard/data/SelfService");
            path = Path.Combine(path, Id + ".xml");

            // Returns an empty string, not null, when the file is missing.
            if (!File.Exists(path)) { return ""; }

            // Only direct Item children of the root become feed items, and each needs Title and
            // Link attributes.
            var items = XDocument.Load(path).Root.Elements("Item");

            var feed = new SyndicationFeed(Id, "SaaS", uri, Id, System.DateTime.Now);
            feed.Generator = "Quamenia Service Manager";

            var rssitems = new List<SyndicationItem>();
            foreach (var element in items)
            {
                var item = new SyndicationItem(element.Attribute("Title").Value, element.Value, uri);
                item.Authors.Add(new SyndicationPerson("Server"));
                item.Categories.Add(new SyndicationCategory("No"));
                item.AddPermalink(new System.Uri(element.Attribute("Link").Value));
                item.PublishDate = System.DateTime.Now;
                item.Id = "ddddd";
                rssitems.Add(item);
            }

            feed.Items = rssitems; 

            StringBuilder sb = new StringBuilder();
            // Flushing and closing before reading the builder makes sure all buffered output is
            // included.
            XmlWriter w = XmlWriter.Create(sb);
            feed.SaveAsRss20(w);
            w.Flush();
            w.Close();

            return sb.ToString();
        }

        public bool IsReusable
        {
            // Reusable because the handler keeps no per-request state in fields.
            get { return true; }
        }
    }
}
