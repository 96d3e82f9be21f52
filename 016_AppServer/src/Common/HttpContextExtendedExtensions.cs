using System.Web;

namespace AppServer.Common
{
    public static class HttpContextExtendedExtensions
    {
        /// <summary>
        /// A copy of the request's context that stays usable on a worker thread.
        /// </summary>
        public static HttpContextExtended Clone(this HttpContext httpContext)
        {
            return HttpContextExtended.Clone(httpContext);
        }
    }
}
