/*
 * Three independent MVC action filters, each acting at its own pipeline stage. One makes an
 * AccountController prepare its account service before the action runs. One marks the response as
 * uncacheable just before the result is written. One copies the incoming query string into the
 * route values of a redirect after the action runs.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;
using SharedLibrary;

namespace SaaS.WebUI.MVC
{
    public class AccountServiceInitializationActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Any other controller type passes through untouched, so the filter does nothing
            // useful outside AccountController.
            if (filterContext.Controller is AccountController controller)
            {
                controller.EnsureAccountService();
            }

            base.OnActionExecuting(filterContext);
        }
    }

    public class AccountServiceNoCache : ActionFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            // An expiry one day in the past, combined with the no-cache and no-store settings
            // below, makes browsers and intermediate caches treat the response as stale
            // immediately.
            filterContext.HttpContext.Response.Cache.SetExpires(DateTime.UtcNow.AddDays(-1));
            filterContext.HttpContext.Response.Cache.SetValidUntilExpires(false);
            filterContext.HttpContext.Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            filterContext.HttpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            filterContext.HttpContext.Response.Cache.SetNoStore();

            base.OnResultExecuting(filterContext);
        }
    }

    public class PreserveQueryStringAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var actionResult = filterContext.Result as RedirectToRouteResult;
            // Only route redirects are changed; views, JSON and plain URL redirects are left as
            // they are.
            if (actionResult == null) { return; }
            
            var queryString = filterContext.HttpContext.Request.QueryString;
            foreach (string key in queryString.Keys)
            {
                // Values the action already put in the route take precedence over query values. A
                // null key, which comes from a nameless query part such as "?x", is skipped.
                if (key != null && !actionResult.RouteValues.ContainsKey(key))
                {
                    actionResult.RouteValues.Add(key, queryString[key]);
                }
            }
        }
    }
}
