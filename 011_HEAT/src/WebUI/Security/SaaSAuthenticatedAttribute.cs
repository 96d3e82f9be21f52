/*
 * MVC filter that passes authorized sessions and redirects all others to a URL set on the
 * attribute.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace HEAT.WebUI.Security
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class SaaSAuthenticatedAttribute : AuthorizeAttribute
    {
        public SaaSAuthenticatedAttribute(string redirectUrl)
        {
            RedirectUrl = redirectUrl;
        }

        public string RedirectUrl { get; }

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            var status = SaaS.WebUI.Services.SessionController.GetSessionStatus();
            // Only an existing, authorized status is needed here; an assigned role is not.
            return status != null && status.Authorized;
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            // A null or empty RedirectUrl falls back to "~/", the app root.
            filterContext.Result = new RedirectResult(string.IsNullOrEmpty(RedirectUrl) ? "~/" : RedirectUrl);
        }
    }
}
