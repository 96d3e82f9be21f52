/*
 * Hooks into each request's begin and end events for the application. On begin it reads the
 * request path and tests whether it contains, ignoring case, any of the configured authorization
 * exclusion strings. The end handler does nothing.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.Configuration;

namespace SaaS.WebUI.Maintenance
{
    public class UpgradeModule : IHttpModule
    {
        /// <summary>
        /// Static, so one flag is shared by every module instance and request in the application
        /// domain.
        /// </summary>
        public static bool Processing = false;

        public void Dispose()
        {
        }

        /// <summary>
        /// Called by ASP.NET once per HttpApplication instance, so each instance gets its own
        /// subscriptions to the shared static handlers.
        /// </summary>
        public void Init(HttpApplication application)
        {
            application.BeginRequest += Application_BeginRequest;
            application.EndRequest += Application_EndRequest;
        }

        /// <summary>
        /// A substring match, so a rule such as Login excludes any path that contains it anywhere.
        /// </summary>
        static void Application_BeginRequest(object application, EventArgs e)
        {
            var context = ((HttpApplication) application).Context;
            var exclusions = Global.ConfigEditor.SecurityControllerConfiguration.AuthorizeExclusions;
            var url = context.Request.FilePath;
            var exclude = exclusions.Any(a => url.IndexOf(a, StringComparison.InvariantCultureIgnoreCase) > -1);
        }

        static void Application_EndRequest(object application, EventArgs e)
        {
        }
    }
}
