/*
 * Writes the current user's access token as the response body, or a short plain-text reason
 * instead: one when IdentityServer authentication is switched off, another when the request's user
 * is not authenticated.
 */
using System.Web;
using HEAT.ServiceHelpers.Security;

namespace SaaS.WebUI.handlers
{
    public class GetAccessToken : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // The enabled check comes first, so with IdentityServer off the answer is the same
            // whether or not the user is signed in.
            if (!OwinStartupHelper.IsIdentityServerEnabled())
            {
                context.Response.Write("IdentityServer auth is not enabled.");
                return;
            }
            else if (context.User?.Identity.IsAuthenticated == false)
            {
                context.Response.Write("Not authenticated");
                return;
            }

            // The token comes from OwinStartup.GetAccessToken, with false as its second argument.
            string token = OwinStartup.GetAccessToken(context, false);
            context.Response.Write(token);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
