/*
 * Exposes the static ContextConverter through IContextConverterInstance. Each overload forwards
 * its argument unchanged, converting a System.Web context to an ASP.NET Core one and cookie lists
 * between the System.Web and DataLayer cookie types.
 */
using System.Collections.Generic;
using SaaS.WebUI.Context;
using CoreHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace AppServer.Common
{
    public class ContextConverterInstance : IContextConverterInstance
    {
        public CoreHttpContext Convert(System.Web.HttpContext context)
        {
            return ContextConverter.Convert(context);
        }

        public List<DataLayer.HttpCookie> Convert(List<System.Web.HttpCookie> cookies)
        {
            return ContextConverter.Convert(cookies);
        }

        public List<System.Web.HttpCookie> Convert(List<DataLayer.HttpCookie> cookies)
        {
            return ContextConverter.Convert(cookies);
        }
    }
}
