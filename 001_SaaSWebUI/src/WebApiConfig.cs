/*
 * Registers Web API routing for the site: an OIDC route under the configured root path, a plain
 * REST route, an authentication message handler for all requests, the enabled OData query options
 * and the OData route at api/odata.
 */
using Microsoft.AspNet.OData.Extensions;
using SaaS.Shared;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Odata;
using SaaS.WebUI.RestAPI.Odata.Infrastructure;
using DynamicModelHelper = JalleVan.WebUI.RestAPI.Odata.DynamicModelHelper;
using System;
using System.Net.Http;

using System.Web.Http;

namespace SaaS.WebUI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration configuration)
        {
            // Web API configuration and services
            configuration.Routes.MapHttpRoute(
                name: "OIDC Controller",
                routeTemplate: (OIDCConfig.OIDC_RootPath) + "/{action}/{id}",
                defaults: new { controller = "OIDC", id = RouteParameter.Optional }
            );

            // The negative lookahead rejects controller names that are exactly BusinessObject or
            // MobileDevice; "BusinessObjects" would still match.
            configuration.Routes.MapHttpRoute(
                name: "PlainRestApi",
                // controller = HttpController
                // id = ID of element, or table name for fetch all.
                // action - HTTP GET/POST
                routeTemplate: "api/rest/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional },
                // the OData controllers answer only under api/odata (BusinessObjectRoutingConvention)
                constraints: new { controller = @"^(?!(BusinessObject|MobileDevice)$).*$" }
            );

            // Added as a message handler, so it runs before routing dispatches to any controller
            // above.
            configuration.MessageHandlers.Add(new ApiAuthenticationHandler());

            // Enables $count, $filter, $orderby, $expand and $select; MaxTop(null) sets no upper
            // limit on $top.
            configuration.Count().Filter().OrderBy().Expand().Select().MaxTop(null).Expand();
            
            configuration.AddODataQueryFilter();

            DynamicModelHelper.CustomMapODataServiceRoute(configuration, "odataapi", "api/odata", new BusinessObjectRoutingConvention());
        }
    }
}
