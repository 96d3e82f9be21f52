/*
 * Code-behind of the intro page: loading does nothing, and GetServerURL returns the absolute URL
 * of the application's root, built from the current request.
 */
using System;
using System.Web;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using SaaS.WebUI.Workspace;
using SaaS.Shared;

namespace SaaS.WebUI
{
    public class SaaSIntro : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        public string GetServerURL()
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
            string relativePath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
            return UrlResolver.ResolveServerUrl(httpContext.Request, relativePath);
        }
    }
}
