/*
 * Gives both the ASP.NET Core and the System.Web request types the same GetClientRequestUrl
 * extension, each overload handing its request to UrlResolver.
 */
using System;

namespace SaaS.WebUI
{
    public static class ClientRequestUrlExtensions
    {
        public static Uri GetClientRequestUrl(this Microsoft.AspNetCore.Http.HttpRequest request)
        {
            return UrlResolver.GetClientRequestUrl(request);
        }

        public static Uri GetClientRequestUrl(this System.Web.HttpRequest request)
        {
            return UrlResolver.GetClientRequestUrl(request);
        }
    }
}
