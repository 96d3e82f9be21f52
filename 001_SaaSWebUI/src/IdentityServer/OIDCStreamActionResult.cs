/*
 * Turns a deferred stream-producing delegate into a Web API action result. When the result
 * executes, the delegate is awaited. Its stream is returned as the body of a 200 response typed as
 * HTML in UTF-8.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace SaaS.WebUI.IdentityServer
{
    internal class OIDCStreamActionResult : IHttpActionResult
    {
        private readonly Func<Task<Stream>> renderFunc;

        public OIDCStreamActionResult(Func<Task<Stream>> renderFunc)
        {
            this.renderFunc = renderFunc;
        }

        async Task<Stream> Render()
        {
            return await renderFunc();
        }

        public async Task<HttpResponseMessage> GetResponseMessage()
        {
            // The delegate runs once per execution, not at construction. StreamContent takes over
            // the stream and disposes it with the response.
            var content = new StreamContent(await Render());
            content.Headers.ContentType = new MediaTypeHeaderValue("text/html")
            {
                CharSet = Encoding.UTF8.WebName,
            };
            return new HttpResponseMessage() { Content = content, };
        }

        public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return await GetResponseMessage();
        }
    }
}
