/*
 * Resolves a URL against the current HTTP request by delegating to UrlResolver. It requires
 * HttpContext.Current.
 */
using System.Diagnostics.CodeAnalysis;
using System.Web;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCUrlResolver : IOIDCUrlResolver
    {
        public string ResolveUrl(string url)
        {
            return UrlResolver.ResolveUrl(ContextConverter.Convert(HttpContext.Current).Request, url);
        }
    }
}
