/*
 * Bridges an OWIN context to the System.Web context. AsHttpContext reads the HttpContextBase that
 * the OWIN environment stores under that type's full name as the key. It throws instead of
 * returning null, so a caller gets either a usable context or an exception: ArgumentNullException
 * for a null context, InvalidOperationException when the entry is absent.
 */
using System;
using System.Web;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    public static class OwinContextExtensions
    {
        public static HttpContextBase AsHttpContext(this IOwinContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var httpContext = context.Get<HttpContextBase>(typeof(HttpContextBase).FullName);
            if (httpContext == null)
            {
                throw new InvalidOperationException("The OWIN environment does not contain the System.Web HTTP context.");
            }

            return httpContext;
        }
    }
}
