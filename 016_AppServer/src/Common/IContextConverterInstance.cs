/*
 * Contract for converting a System.Web context to ASP.NET Core and for converting cookie lists
 * both ways, overloaded by element type.
 */
using System.Collections.Generic;
using CoreHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace AppServer.Common
{
    public interface IContextConverterInstance
    {
        CoreHttpContext Convert(System.Web.HttpContext context);

        List<DataLayer.HttpCookie> Convert(List<System.Web.HttpCookie> cookies);

        List<System.Web.HttpCookie> Convert(List<DataLayer.HttpCookie> cookies);
    }
}
