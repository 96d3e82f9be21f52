/*
 * MVC filter like the authenticate one, but it also requires an assigned role, and failures get
 * 403 instead of 401.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace HEAT.WebUI.Security.Attributes.Ext.Direct
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ExtDirectAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            var status = SaaS.WebUI.Services.SessionController.GetSessionStatus();
            // A null status fails, so a request with no session also gets 403.
            return status != null && status.Authorized && status.RoleAssigned;
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            filterContext.Result = new HttpStatusCodeResult(403);
        }
    }
}
