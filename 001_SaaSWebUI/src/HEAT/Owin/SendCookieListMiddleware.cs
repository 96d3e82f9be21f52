/*
 * Copies selected cookies gathered during a request into the OWIN response as hand-built
 * Set-Cookie headers. SendCookieListMiddleware lets the rest of the pipeline run first, then reads
 * an IList<HttpCookie> from HttpContext.Items under the key named in SendCookieListOptions and
 * appends each cookie whose name is in the allowed list. The header is written without encoding
 * the cookie value.
 */
using Microsoft.Owin;
using Owin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using System.Threading.Tasks;
using Uno.Authentication.Middleware;

namespace HEAT.Owin
{
    /// <summary>
    /// Contains SendCookieListMiddleware options
    /// </summary>
    public class SendCookieListOptions
    {
        /// <summary>
        /// The field name of CookieList instance in context
        /// </summary>
        public string ContextCookieListParameterName { get; private set; }
        /// <summary>
        /// The list of cookies to send back to client
        /// </summary>
        public IEnumerable<string> AllowedCookies { get; private set; }

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="contextCookieListParameterName"></param>
        public SendCookieListOptions(string contextCookieListParameterName, params string[] allowedCookies)
        {
            ContextCookieListParameterName = contextCookieListParameterName;
            // Kept as the params array; passing no names allows no cookies.
            AllowedCookies = allowedCookies;
        }
    }

    /// <summary>
    /// Provides adding cookies from provided list to the response
    /// </summary>
    public class SendCookieListMiddleware : OwinMiddleware
    {
        private SendCookieListOptions options;
        public SendCookieListMiddleware(OwinMiddleware next, SendCookieListOptions options) : base(next)
        {
            this.options = options;    
        }

        public override async Task Invoke(IOwinContext context)
        {
            // Downstream runs first so cookies added to the list during the request are present; a
            // missing item, or one that is not an IList<HttpCookie>, sends nothing.
            await Next.Invoke(context);
            var cookieList = context.AsHttpContext().Items[options.ContextCookieListParameterName] as IList<HttpCookie>;
            if (cookieList != null)
            {
                AddCookiesToResponse(cookieList, context);
            }
        }

        private void AddCookiesToResponse(IList<HttpCookie> cookieList, IOwinContext context)
        {
            foreach (var cookie in cookieList)
            {
                // Names must match exactly, including case.
                if (options.AllowedCookies.Any(c => c == cookie.Name))
                {
                    // An Expires of DateTime.MinValue leaves Expires null, giving a session
                    // cookie; Secure is forced on whenever the global SecureCookies setting is
                    // true.
                    var deletedCookieOptions = new Microsoft.Owin.CookieOptions
                    {
                        Path = cookie.Path,
                        Domain = cookie.Domain,
                        Expires = cookie.Expires == DateTime.MinValue ? (DateTime?)null : cookie.Expires,
                        HttpOnly = cookie.HttpOnly,
                        Secure = cookie.Secure || SaaS.WebUI.Global.SecureCookies
                    };
                    // A failure on one cookie is swallowed so the remaining allowed cookies are
                    // still appended.
                    try
                    {
                        AppendCookieNoEncode(context.Response, cookie.Name, cookie.Value, deletedCookieOptions);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        private static void AppendCookieNoEncode(Microsoft.Owin.IOwinResponse response, string key, string value, Microsoft.Owin.CookieOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            // Only the name is escaped; e.g. name "a b", value "x", path "/" and Secure give
            // "a%20b=x; path=/; secure". An expiry is converted to UTC and written as ddd,
            // dd-MMM-yyyy HH:mm:ss followed by GMT, using invariant culture.
            bool flag = !string.IsNullOrEmpty(options.Domain);
            bool flag2 = !string.IsNullOrEmpty(options.Path);
            bool hasValue = options.Expires.HasValue;
            response.Headers.AppendValues("Set-Cookie", new string[]
            {
                Uri.EscapeDataString(key) + "=" + (value ?? string.Empty) + (!flag ? null : "; domain=") + (!flag ? null : options.Domain) + (!flag2 ? null : "; path=") + (!flag2 ? null : options.Path) + (!hasValue ? null : "; expires=") + (!hasValue ? null : options.Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + "GMT") + (!options.Secure ? null : "; secure") + (!options.HttpOnly ? null : "; HttpOnly")
            });
        }
    }
}
