/*
 * Sends the HTML produced by the inherited ToString as the response to a request, encoded as UTF-8
 * with a text/html content type. Write first tries to convert the ASP.NET Core context to a
 * System.Web one and, when it gets one, writes through that response. Otherwise it writes the
 * bytes to the ASP.NET Core response body.
 */
using System.Text;
using Microsoft.AspNetCore.Http;

namespace HEAT.Legacy.Authentication.Sso.Utils
{
    public class HttpPostForm : SaaS.WebUI.handlers.Sso.OIDC.HttpPostForm
    {
        public HttpPostForm(string targetUrl) : base(targetUrl)
        {
        }

        public HttpPostForm(string targetUrl, bool passEmptyViewState) : base(targetUrl, passEmptyViewState)
        {
        }

        public void Write(HttpContext context, bool endResponse = true)
        {
            var bytes = Encoding.UTF8.GetBytes(ToString());
            // the request's own response, where the context stands for a System.Web request
            var webContext = SaaS.WebUI.Context.ContextConverter.Convert(context);
            if (webContext != null)
            {
                webContext.Response.ContentType = "text/html; charset=utf-8";
                webContext.Response.BinaryWrite(bytes);
                // With endResponse false nothing is flushed, so the bytes may stay buffered
                // together with whatever the caller writes next.
                if (endResponse)
                {
                    webContext.Response.Flush();
                }
                // Returning here keeps the form from also being written to the ASP.NET Core body.
                return;
            }

            var response = context.Response;
            response.ContentType = "text/html; charset=utf-8";
            response.Body.Write(bytes, 0, bytes.Length);
            if (endResponse)
            {
                response.Body.Flush();
            }
        }
    }
}
