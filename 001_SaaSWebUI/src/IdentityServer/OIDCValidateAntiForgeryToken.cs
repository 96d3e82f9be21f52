/*
 * Adds ASP.NET anti-forgery protection to Web API endpoints hosted on OWIN.
 * GenerateAntiForgeryTokenForForm returns a form token and, when needed, sets a new HttpOnly
 * cookie token. The filter reads the cookie token from the request's cookie headers and the form
 * token from a posted form field named by HeaderName. It validates the two with AntiForgery. Any
 * failure in the filter, whatever its cause, ends in a 401 response with one generic message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Helpers;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Microsoft.Owin;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class OIDCValidateAntiForgeryToken : AuthorizationFilterAttribute
    {
        /// <summary>
        /// The filter reads this name as a posted form field, not as an HTTP header.
        /// </summary>
        public const string HeaderName = "X-RequestVerificationToken";

        private static string CookieName => AntiForgeryConfig.CookieName;

        public static string GenerateAntiForgeryTokenForForm(HttpContext httpContext)
        {
            if (httpContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }

            // When SSL is required, a token is never issued over a plain connection.
            if (AntiForgeryConfig.RequireSsl && !httpContext.Request.IsSecureConnection)
            {
                throw new InvalidOperationException(S._S("Cannot generate an Anti Forgery Token for a non secure context"));
            }

            // An existing cookie value lets AntiForgery reuse the cookie token. A cookie that
            // cannot be read is treated as absent.
            string cookieValue = null;
            try
            {
                var cookie = httpContext.Request.Cookies[CookieName];
                if (!string.IsNullOrEmpty(cookie?.Value))
                {
                    cookieValue = cookie.Value;
                }
            }
            catch
            {
            }

            AntiForgery.GetTokens(cookieValue, out var cookieToken, out var formToken);
            // AntiForgery.GetTokens returns a null cookie token when the existing cookie is still
            // valid, so a cookie is written only when a new token was issued.
            if (cookieToken != null)
            {
                var httpCookie = new HttpCookie(CookieName, cookieToken)
                {
                    HttpOnly = true
                };
                if (AntiForgeryConfig.RequireSsl)
                {
                    httpCookie.Secure = AntiForgeryConfig.RequireSsl;
                }

                httpContext.Response.Cookies.Set(httpCookie);
            }

            return formToken;
        }

        /// <summary>
        /// Runs before the action. It requires HttpContext.Current and, when configured, a secure
        /// connection. A failure in any step is caught below.
        /// </summary>
        public override async Task OnAuthorizationAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            try
            {
                if (HttpContext.Current == null)
                {
                    throw new Exception(S._S("No HttpContext"));
                }

                var cookies = actionContext.Request.Headers.GetCookies();
                var http = HttpContext.Current;
                if (AntiForgeryConfig.RequireSsl)
                {
                    if (!http.Request.IsSecureConnection)
                    {
                        throw new Exception(S._S("SSL Required"));
                    }
                }

                //Get the cookie
                var cookieToken = cookies.Select(c => c[CookieName]).FirstOrDefault()?.Value?.Trim();

                var form = await ReadFormAsync(actionContext);
                var formToken = form[HeaderName];

                // A missing cookie or form value is rejected before validation.
                if (string.IsNullOrEmpty(cookieToken) || string.IsNullOrEmpty(formToken))
                {
                    throw new Exception(S._S("Missing Data"));
                }

                // Validate throws when the tokens do not match or were issued for another user.
                // The catch turns this into the 401.
                AntiForgery.Validate(cookieToken, formToken);
                cookieToken = null;
            }
            catch
            {
                // Setting Response short-circuits the pipeline, so the action does not run.
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, new { Message = S._S("Invalid Anti-Forgery Token") });
            }
        }
        private async Task<IFormCollection> ReadFormAsync(HttpActionContext actionContext)
        {
            //Added as a work around for hitting Form More than once.

            var context = HttpContext.Current.GetOwinContext();
            // Makes Web API read the request content into its buffer first. The bytes themselves
            // are discarded.
            await actionContext.Request.Content.ReadAsByteArrayAsync();

            //Remove the cached form
            context.Environment.Remove("Microsoft.Owin.Form#collection");

            //Read the data again.
            if (!context.Request.Body.CanSeek)
            {
                // A body that cannot seek is copied into memory and swapped in so it can be
                // rewound. This holds the whole body in memory.
                MemoryStream copy = new MemoryStream();
                await context.Request.Body.CopyToAsync(copy);
                copy.Seek(0, SeekOrigin.Begin);
                context.Request.Body = copy;
            }

            // The body is rewound before and after the read, and the cached form is dropped again.
            // This leaves the body at its start with no form cached for the next reader.
            context.Request.Body.Seek(0, SeekOrigin.Begin);
            var form = await context.Request.ReadFormAsync();
            context.Request.Body.Seek(0, SeekOrigin.Begin);
            context.Environment.Remove("Microsoft.Owin.Form#collection");

            return form;
        }
    }
}
