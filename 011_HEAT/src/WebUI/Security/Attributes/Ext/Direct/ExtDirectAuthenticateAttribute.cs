/*
 * MVC filter that passes a request only when a session status exists and is authorized; otherwise
 * it answers 401 with no redirect.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace HEAT.WebUI.Security.Attributes.Ext.Direct
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ExtDirectAuthenticateAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            var status = SaaS.WebUI.Services.SessionController.GetSessionStatus();
            return status != null && status.Authorized;
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            // Setting Result ends the request here, so the action never runs.
            filterContext.Result = new HttpStatusCodeResult(401);
        }
    }
}
