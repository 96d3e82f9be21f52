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
            var response = context.Response;
            response.ContentType = "text/html; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(ToString());
            response.Body.Write(bytes, 0, bytes.Length);
            if (endResponse)
            {
                response.Body.Flush();
            }
        }
    }
}
