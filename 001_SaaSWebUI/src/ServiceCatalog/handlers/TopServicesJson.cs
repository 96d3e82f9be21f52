/*
 * HTTP handler that checks the session, runs the stored query in
 * ServiceCatalog/data/TopServices.xquery with an empty parameter set, and writes the resulting
 * rows as JSON.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using DataLayer;
using ExtJs;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.MetaObject;

namespace SaaS.WebUI.ServiceCatalog.handlers
{
    /// <summary>
    /// Summary description for TopServicesJson
    /// </summary>
    public class TopServicesJson : SaaSWebHandler, IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            SessionAssert();
            context.Response.ContentType = "text/json";

            // The query file is read from disk again on every request.
            XDocument xmlDocument = XDocument.Load(HostingEnvironment.MapPath("~/ServiceCatalog/data/TopServices.xquery"));

            List<Dictionary<string, object>> result = Helper.Select(xmlDocument.Root, new Dictionary<string, object>(), SessionContext);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Context.Response.Write(serializer.Serialize(result));
        }

        public bool IsReusable
        {
            // Returning false means each request gets its own handler instance.
            get { return false; }
        }
    }
}
