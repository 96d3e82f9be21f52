/*
 * Serves per-session CSS built from branding settings. ProcessRequest resolves the session key and
 * session context, writes a CSS comment describing any failure, and otherwise writes the style
 * that GetStyle returns. GetStyle picks the branding setting for the ITSM application, the request
 * host and the current role. It caches the generated CSS per profile id on that setting object.
 */
using HEAT.BrandingSettings.Controllers;
using HEAT.BrandingSettings.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using SaaS.WebUI.Services;

using DataLayer;
using ServiceManager.Logging;
using HEAT.BrandingSettings.Repositories;
using SaaS.WebUI.Services.Controllers;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.css.dynamic
{
    public class CustomStyleGenerator : IHttpHandler
    {
        private const string BrandingId = "Default";

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/css";
            try
            {
                var sessionKey = SecurityController.GetSessionKey(context);
                
                // The context is only attempted when a session key exists; otherwise ctx stays
                // null.
                var ctx = sessionKey?.ToString().CreateUnsafeSessionContext();
                if (sessionKey == null)
                {
                    context.Response
                        .Write("/*Session is not authenticated!*/");
                }
                else
                {
                    if (ctx == null)
                    {
                        context.Response
                            .Write("/*Session is not found!*/");
                    }
                }

                // These values only feed the diagnostic comment written when no session key was
                // found; there, application and session id print empty.
                string application = sessionKey?.TenantID;
                string sessionId = sessionKey?.SessionID;
                string profileId = context.Request.QueryString["ProfileId"];


                if (ctx != null)
                {
                    context.Response.Write(GetStyle(profileId, ctx));
                }
                else
                {
                    if (sessionKey != null)
                    {
                        context.Response.Write("/*Cannot retrieve connection params!*/");
                    }
                    else
                    {
                        context.Response.Write(string.Format("/*Invalid query parameters Application:{0},SessionID:{1},profileId:{2}!*/", application, sessionId, profileId));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported inside a CSS comment, so the body remains valid CSS and the
                // status code is left as it was.
                context.Response.Write(string.Format("/*Exception: {0}*/", ex.Message));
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
        
        private string GetStyle(string profileId, ISessionContext ctx)
        {
            var httpContext = HttpContext.Current.Convert();

            BrandingSetting render = BrandingSettingsController.GetLastHierarchySetting(HEAT.BrandingSettings.Enums.ApplicationType.ITSM, httpContext.Request.GetClientRequestUrl().Host, ctx.CurrentRole(), ctx);
            if (render != null && !string.IsNullOrEmpty(render.Definition))
            {
                render.CssCacheForProfile = render.CssCacheForProfile ?? new Dictionary<string, string>();
                // A null profile id maps to the empty-string key, so requests without ProfileId
                // and with an empty one share cached CSS.
                string cacheKey = profileId ?? string.Empty;
                if (!render.CssCacheForProfile.ContainsKey(cacheKey))
                {
                    string style = StylesGeneratorController.GetPreviewStyleForITSM(JsonConvert.DeserializeObject<Dictionary<string, object>>(render.Definition), profileId);
                    render.CssCacheForProfile.Add(cacheKey, style);
                }
                // The cache lives on the BrandingSetting instance, so generated CSS is reused only
                // while that same instance is returned.
                return render.CssCacheForProfile[cacheKey];
            }
            return string.Empty;
        }
    }
}
