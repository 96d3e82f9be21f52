/*
 * Sends an anonymous visitor to the SSO login redirect. The return address is this server's
 * Login.aspx, with AnonymousRequest=yes added to whatever query string came in.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DataLayer.Security.Sso;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
    public partial class ALP : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            var baseAppUrl = UrlResolver.ResolveUrl(httpContext.Request, "~/");

            var query = string.Empty;
            if (!string.IsNullOrEmpty(Request.Url.Query))
            {
                // The incoming query is parsed so the flag can be added as one more key.
                // Serializing the collection re-encodes it, so "?id=5" becomes
                // "?id=5&AnonymousRequest=yes".
                var queryStrings = HttpUtility.ParseQueryString(Request.Url.Query);
                queryStrings.Add("AnonymousRequest", "yes");
                query = "?" + queryStrings;
            }

            // With no incoming query, the login URL carries only the anonymous flag.
            if (string.IsNullOrEmpty(query))
            { 
                string redirectUrl = SamlUtils.RedirectToLoginPage(httpContext, UrlResolver.ResolveServerUrl(httpContext.Request, baseAppUrl) + "Login.aspx?AnonymousRequest=yes", true);
                // Passing false lets the request finish without aborting the thread, so the return
                // below is what stops the second redirect from running.
                System.Web.HttpContext.Current.Response.Redirect(redirectUrl, false);
                return;
            }

            {
                string redirectUrl = SamlUtils.RedirectToLoginPage(
                    httpContext,
                    UrlResolver.ResolveServerUrl(httpContext.Request, baseAppUrl) + "Login.aspx" + query,
                    true);
                System.Web.HttpContext.Current.Response.Redirect(redirectUrl, false);
            }
        }

    }
}
