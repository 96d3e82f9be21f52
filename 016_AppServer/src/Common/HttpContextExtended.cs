/*
 * Snapshots a System.Web request context. Clone stores the context, its request and response, an
 * ASP.NET Core context converted from it, and a session context built on that converted context.
 * All of these are captured once when Clone runs and are not reassigned afterwards.
 */
using System;
using System.Web;
using DataLayer;
using SaaS.WebUI.Context;
using CoreHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace AppServer.Common
{
    public class HttpContextExtended
    {
        private HttpContextExtended(HttpContext httpContext)
        {
            HttpContext = httpContext;
            Request = httpContext.Request;
            Response = httpContext.Response;
            AspNetCoreContext = ContextConverter.Convert(httpContext);
            SessionContext = new SaaS.WebUI.SessionContext(AspNetCoreContext);
        }

        public HttpContext HttpContext { get; private set; }

        public HttpRequest Request { get; private set; }

        public HttpResponse Response { get; private set; }

        public CoreHttpContext AspNetCoreContext { get; private set; }

        public ISessionContextEx SessionContext { get; private set; }

        public static HttpContextExtended Clone(HttpContext httpContext)
        {
            // A null context throws here, before any conversion is attempted.
            if (httpContext == null)
            {
                throw new ArgumentNullException(nameof(httpContext));
            }

            return new HttpContextExtended(httpContext);
        }
    }
}
