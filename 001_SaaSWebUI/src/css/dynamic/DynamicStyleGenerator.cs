/*
 * Writes session-specific CSS from DynamicStyleController when a session context can be created
 * from the request's session key; otherwise it writes no stylesheet.
 */
using HEAT.BrandingSettings.Controllers;
using HEAT.BrandingSettings.Models;
using Newtonsoft.Json;
using System;
using System.Web;
using SaaS.WebUI.Services;

using ServiceManager.Logging;
using HEAT.BrandingSettings.Repositories;
using SaaS.WebUI.AdminUI.Controllers;

namespace SaaS.WebUI.css.dynamic
{
    public class DynamicStyleGenerator : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/css";

            try
            {
                var sessionKey = SecurityController.GetSessionKey(context);
                var ctx = sessionKey?.ToString().CreateUnsafeSessionContext();

                if (ctx != null)
                {

                    string output = DynamicStyleController.GetDynamicCSSFile(ctx);
                     context.Response.Write(output);

                }
                else
                {
                    // With no session key the body is left empty, which a browser treats as an
                    // empty stylesheet.
                    if (sessionKey != null)
                    {
                        context.Response.Write("/*Cannot retrieve connection params!*/");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged through Trace and answered with status 500 rather than a CSS
                // comment.
                System.Diagnostics.Trace.TraceError("Dynamic stylesheet generation failed: " + ex);
                context.Response.StatusCode = 500;
            }
        }

       
        public bool IsReusable
        {
            get
            {
                // false makes ASP.NET create a new handler for each request.
                return false;
            }
        }

      
    }
}
