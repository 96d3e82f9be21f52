/*
 * Wraps a System.Web HttpContext by passing it unchanged to HttpContextWrapper.
 */
using System.Web;

namespace ServiceManager.HttpContextCore
{
    public class SmHttpContextWrapper : HttpContextWrapper
    {
        public SmHttpContextWrapper(HttpContext httpContext)
            : base(httpContext)
        {
        }
    }
}
