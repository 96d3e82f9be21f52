/*
 * Turns app-relative "~" URLs into paths under the request's path base, or into absolute URLs on
 * the host the client used. ResolveUrl rewrites only "~" paths. ResolveServerUrl builds on it,
 * taking the scheme and host from GetClientRequestUrl, which prefers the first forwarded proto and
 * host header values over the request's own. The port overload then replaces the port. The
 * System.Web overload converts its request and reuses the ASP.NET Core one.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI
{
    public static class UrlResolver
    {
        private const string ForwardedProtoHeader = "X-Forwarded-Proto";
        private const string ForwardedHostHeader = "X-Forwarded-Host";

        public static string ResolveUrl(HttpRequest request, string relativeUrl)
        {
            // Null, empty and non-"~" URLs are returned unchanged.
            if (string.IsNullOrEmpty(relativeUrl) || !relativeUrl.StartsWith("~", StringComparison.Ordinal))
            {
                return relativeUrl;
            }

            var appPath = request?.PathBase.HasValue == true ? request.PathBase.Value : string.Empty;
            if (!appPath.EndsWith("/", StringComparison.Ordinal))
            {
                appPath += "/";
            }

            // For example, path base /app and ~/img/a.png give /app/img/a.png. With no path base
            // they give /img/a.png.
            return appPath + relativeUrl.Substring(1).TrimStart('/');
        }

        public static string ResolveServerUrl(HttpRequest request, string relativeUrl)
        {
            var resolved = ResolveUrl(request, relativeUrl);
            // Absolute results, such as a non-"~" full URL, need no host.
            if (Uri.IsWellFormedUriString(resolved, UriKind.Absolute))
            {
                return resolved;
            }

            var clientUrl = GetClientRequestUrl(request);
            if (clientUrl == null)
            {
                return resolved;
            }

            // Only the scheme, host and port of the client URL are kept. The resolved path is
            // combined as a relative URI, so a rooted path replaces the client's path.
            return new Uri(new Uri(clientUrl.GetLeftPart(UriPartial.Authority)), resolved).ToString();
        }

        public static string ResolveServerUrl(HttpRequest request, string relativeUrl, int port)
        {
            var resolved = ResolveServerUrl(request, relativeUrl);
            // A zero or negative port, or a result that is still not absolute, leaves the URL as
            // it is.
            if (port <= 0 || !Uri.IsWellFormedUriString(resolved, UriKind.Absolute))
            {
                return resolved;
            }

            return new UriBuilder(resolved) { Port = port }.Uri.ToString();
        }

        public static Uri GetClientRequestUrl(HttpRequest request)
        {
            if (request == null)
            {
                return null;
            }

            // The scheme falls back to http only when neither the header nor the request gives
            // one.
            var scheme = FirstHeaderValue(request, ForwardedProtoHeader) ?? request.Scheme ?? Uri.UriSchemeHttp;
            var host = FirstHeaderValue(request, ForwardedHostHeader) ?? request.Host.Value;
            var builder = new UriBuilder(scheme + "://" + host)
            {
                Path = request.PathBase.Add(request.Path).Value ?? "/",
                Query = request.QueryString.HasValue ? request.QueryString.Value.TrimStart('?') : string.Empty
            };
            return builder.Uri;
        }

        public static Uri GetClientRequestUrl(System.Web.HttpRequest request)
        {
            return request == null ? null : GetClientRequestUrl(Context.ContextConverter.Convert(request.RequestContext.HttpContext).Request);
        }

        private static string FirstHeaderValue(HttpRequest request, string header)
        {
            var value = request.Headers[header].FirstOrDefault();
            // For a comma-separated header such as "https, http", only the first trimmed entry
            // counts. Blank values count as absent.
            return string.IsNullOrWhiteSpace(value) ? null : value.Split(',')[0].Trim();
        }
    }
}
