/*
 * Routes HTTP requests for the resource view by the "action" parameter to the
 * ResourceViewController methods, passing mainFormObjectId as the object id and writing the
 * returned JSON text to the response. Each branch wraps the converted context in a new
 * SessionContext, and an unrecognised or missing action sends an empty body.
 */
using System;
using System.Web;
using System.Web.Services;

using DataLayer;
using SaaS.Breeze.Controllers;
using SaaS.WebUI.ResourceView;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ResourceView.handlers
{
    [WebService]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ResourceViewHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";
            string action = context.Request["action"];
            string id = context.Request["mainFormObjectId"];
            var httpContext = ContextConverter.Convert(context);
            if ("eventList" == action)
            {
                context.Response.Write(ResourceViewController.getEventList(id, new SessionContext(httpContext)));
            }
            else if ("resourceList" == action)
            {
                context.Response.Write(ResourceViewController.getCIResource(id, new SessionContext(httpContext)));
            }
            else if ("create" == action)
            {
                // The raw date strings are passed through unparsed; updateChangeSchedule expects
                // the "yyyy-MM-dd HH:mm" format.
                string startDate = context.Request["startDate"];
                string endDate = context.Request["endDate"];
                context.Response.Write(ResourceViewController.updateChangeSchedule(id, new SessionContext(httpContext), startDate, endDate));
            }
            else if ("delete" == action)
            {
                context.Response.Write(ResourceViewController.deleteSchedule(id, new SessionContext(httpContext)));
            }
        }

        /// <summary>
        /// False, so a new handler instance serves each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
