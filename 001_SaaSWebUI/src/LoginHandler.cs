/*
 * HTTP handler that turns a request into a UI session in two passes. Without a timezoneOffset
 * parameter, it returns a script page that reloads the same URL with the browser's offset
 * appended. With the parameter, it resolves the application id and user, calls
 * SessionController.AuthorizeForUI, and adds the returned cookies to the list under
 * '_SEND_COOKIES_' in the request items. Already authenticated requests go to Login.aspx, and so
 * do failures, with the user name and noaction=1 appended. An SSO-required login is handed to
 * SsoLoginController for the provider redirect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using SaaS.Shared;
using SaaS.WebUI.Account;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using SaaS.WebUI.Controllers;
using DataLayer;

namespace SaaS.WebUI
{
    public class LoginHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            const string fileName = "~/Login.aspx";

            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);

            context.Response.ContentType = "text/html";

            string LoginLink = UrlResolver.ResolveServerUrl(httpContext.Request, fileName);

            // DoAuth fills the request items checked right below.
            SecurityController.DoAuth(context, false, null);

            if (context.Items[ContextConst.SessionToken] != null &&
                context.Items[ContextConst.SessionUser] != null)
            {
                context.Response.Redirect(LoginLink);
                return;
            }

            string jsTimeZoneOff = context.Request.QueryString["timezoneOffset"];
            // Falls back to Etc/UTC when no timezone name is in the request items.
            string tzName = (context.Items.Contains(ContextConst.SessionTimezoneName)) ? context.Items[ContextConst.SessionTimezoneName].ToString() : "Etc/UTC";

            if (!string.IsNullOrEmpty(jsTimeZoneOff))
            {
                string userName = context.Request.QueryString["user"];

                string appId;
                bool appIdByPath = false;
                if (context.Items.Contains(ContextConst.AppIdByPath) && (context.Items[ContextConst.AppIdByPath] is bool))
                {
                    appIdByPath = (bool)context.Items[ContextConst.AppIdByPath];
                }

                // When tenant ids are required in URLs and were resolved from the path, the app id
                // comes from the request items; otherwise it comes from the 'app' query parameter.
                // The user settings cookie is the last resort.
                if (GlobalSettings.RequireTenantIdInURL && appIdByPath)
                {
                    appId = (context.Items[ContextConst.ApplicationId] as string) ?? String.Empty;
                }
                else
                {
                    appId = context.Request.QueryString["app"];
                }

                if (string.IsNullOrEmpty(appId))
                {
                    appId = AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.AppId);
                }

                // Both an app id and a user name are needed; if either is missing, no session is
                // attempted and the failure redirect follows.
                bool failure = string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(userName);

                if (!failure)
                {
                    // ok, now session framework is prepared, so create session
                    int timeOffsetMinutes = Convert.ToInt32(jsTimeZoneOff);

                    string appPath = context.Items[ContextConst.ApplicationPath] as string ?? UrlResolver.ResolveUrl(httpContext.Request, "~/");
                    try
                    {
                        bool queuedFullSync;
                        // The outgoing cookies are converted to the ASP.NET Core form for
                        // AuthorizeForUI, then converted back and appended to the same
                        // request-item list.
                        var sendCookies = ContextConverter.Convert((List<System.Web.HttpCookie>)context.Items["_SEND_COOKIES_"]);
                        SessionController.AuthorizeForUI(userName, "", appId, timeOffsetMinutes, tzName, context, sendCookies, (string)context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(httpContext.Request, "~/"), out queuedFullSync);
                        ((List<System.Web.HttpCookie>)context.Items["_SEND_COOKIES_"]).AddRange(ContextConverter.Convert(sendCookies));
                    }
                    catch (HEAT.Legacy.Authentication.Sso.SsoAuthRequiredException authReqEx)
                    {
                        // An SSO-required exception sends the user to the provider page with the
                        // offset, timezone and login link. failure stays false, so no Login.aspx
                        // redirect follows it here.
                        DataLayer.Security.Sso.SsoLoginController.RedirectToProviderPage(appId, timeOffsetMinutes, tzName, appPath, userName, LoginLink, authReqEx.AuthInfo, context, new SessionContext(httpContext));
                    }
                    catch (Exception)
                    {
                        // Any other error counts as failure and ends in the Login.aspx redirect
                        // below.
                        failure = true;
                    }
                }

                if (failure)
                {
                    if (!string.IsNullOrEmpty(userName))
                    {
                        LoginLink += "?user=" + context.Server.UrlEncode(userName) + "&noaction=1";
                    }

                    context.Response.Redirect(LoginLink);
                    return;
                }

            }
            else
            {
                // The script appends timezoneOffset after '&', or after '?' when the URL has no
                // query yet. getTimezoneOffset gives minutes as UTC minus local time, for example
                // -60 at UTC+1, and that number is the value parsed above on the next request.
                string response = @"<html><body><script>
var href = document.location.href;
var sep = '&';
if (href.indexOf('?') < 0){
 sep = '?';
}
var href = href + sep + 'timezoneOffset=' + ((new Date()).getTimezoneOffset()).toString(); 
document.location.assign(href);
</script></body></html>";

                context.Response.Write(response);
            }
        }

        /// <summary>
        /// Returns false, so ASP.NET does not reuse a handler instance for another request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
