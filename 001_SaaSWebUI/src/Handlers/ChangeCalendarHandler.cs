/*
 * Dispatches calendar requests by the "action" request parameter to a CalendarAgent method and
 * writes that method's string result as the response body. SessionAssert runs before any action is
 * chosen. An unknown or missing action writes the plain text "No such action", although the
 * content type is still text/json.
 */
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using DataLayer;
using ServiceManager.Shared;
using HEAT.ServiceHelpers.Attachment;
using SaaS.WebUI.Translations;
using Newtonsoft.Json;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.handlers
{
    /// <summary>
    /// Summary description for calendar_handler
    /// </summary>
    [WebService,
    WebServiceBinding(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]

    public class ChangeCalendarHandler : SaaSWebHandler, IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            SessionAssert();

            context.Response.ContentType = "text/json";
            string output;
            // A missing "action" parameter gives null. That matches no case and falls to default.
            switch (context.Request["action"])
            {
                //Loading html container for FullCalendar
                case "initialLoad":
                    output = CalendarAgent.InitialLoad(context);
                    break;

                case "loadEvent":
                    //Loading Events after user changes date
                    output = CalendarAgent.LoadEvents(context);
                    break;

                case "getFilters":
                    //Loading Filters options
                    output = CalendarAgent.GetFilters(context);
                    break;

                case "loadRepeatEvent":
                    //Loading Repeat events after user changes date
                    output = CalendarAgent.LoadRepeatEvent(context);
                    break;

                case "updateEvent":
                    //update Event
                    output = CalendarAgent.UpdateEvent(context);
                    break;

                case "loadEventByParentId":
                    //load Event By ParentId
                    output = CalendarAgent.LoadEventByParentId(context);
                    break;

                default:
                    output = "No such action";
                    break;
            }
            // Every branch assigns output, so exactly one write happens per request.
            context.Response.Write(output);
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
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
