/*
 * Serves a script-callable web method that returns the configuration of a layout, looked up by its
 * id and built with the caller's language pack. When performance logging is on for the session's
 * application, the call is timed and logged.
 */
using Microsoft.AspNetCore.Http;
using ServiceManager.Logging.Central;
using System;
using System.Web.Script.Services;
using System.Web.Services;
using static SaaS.WebUI.layout.LayoutController;

namespace SaaS.WebUI.Services
{
    [ScriptService]
    public class Layout : AppWebService
    {
        public Layout() : base()
        {

        }

        public Layout(HttpContext httpContext) : base(httpContext)
        {

        }

        [WebMethod(Description = "Return layout")]
        public LayoutDefinition GetLayout(String LayoutId)
        {
            DateTime log_startTime      = DateTime.UtcNow;
            bool log_performanceLogging = false;

            // Logging is only checked when a session context exists; otherwise the start time
            // stays at the local UTC now and nothing is logged.
            if (this.SessionContext != null)
                log_performanceLogging = Logger.Instance.IsPerformanceLogEnabled(this.SessionContext.ApplicationID(), out log_startTime);
            AppAssert();

            LayoutDefinition ret = new LayoutDefinition();
            ret.config = layout.LayoutController.GetJSON(LayoutId, LanguagePack);

            // Records the client address and the requested layout id, timed from the start time
            // the logger returned.
            if (log_performanceLogging) Logger.Instance.LogPerformance(SaaS.WebUI.Context.ContextConverter.Convert(this.SessionContext), System.Web.HttpContext.Current.Request.UserHostAddress, log_startTime, 
                                                                                    "Layout.GetLayout", "", "LayoutId = " + LayoutId);

            return ret;
        }
    }
}
