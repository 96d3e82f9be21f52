/*
 * Registers an OData service route whose EDM model is built per request scope by
 * DataSourceProvider from the request being matched. Its routing conventions are the default set,
 * with an optional custom convention placed first. After mapping, the route's path constraint is
 * replaced by ODataPathRouteConstraintEx, which publishes the current request while it matches.
 * That is how the scoped model factory below can see the request.
 */
using DataLayer;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.OData;
using Microsoft.OData.Edm;
using JalleVan.WebUI.RestAPI.Odata.DataSource;
using SaaS.WebUI.RestAPI.Odata.DataSource;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Routing;

namespace JalleVan.WebUI.RestAPI.Odata
{
    public class DynamicModelHelper
        /// <summary>
        ///Mapping Customized ODataServiceRoute
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="routingConvention"></param>
        /// <param name="routeName"></param>
        /// <param name="routePrefix"></param>
        /// <returns></returns>
    {
        #region Protected
        public static ODataRoute CustomMapODataServiceRoute(HttpConfiguration configuration, string routeName, string routePrefix, IODataRoutingConvention routingConvention)
        {
            // Call the actual extension
            ODataRoute oDataRoute = configuration.MapODataServiceRoute(routeName, routePrefix, builder =>
            {
                builder.AddService<IEdmModel>(Microsoft.OData.ServiceLifetime.Scoped, sp =>
                {
                    // The factory gets a request only when it runs inside
                    // ODataPathRouteConstraintEx.Match on the same thread, because Current is
                    // thread-static and reset after each match; elsewhere it passes null.
                    return new DataSourceProvider().GetEdmModel(ODataPathRouteConstraintEx.Current?.Request);
                });
                builder.AddService(Microsoft.OData.ServiceLifetime.Singleton, sp =>
                {
                    var conventions = ODataRoutingConventions.CreateDefault();

                    // A null convention leaves just the default conventions in their usual order.
                    if (routingConvention != null)
                    {
                        // Insert the custom convention at the start of the convention list in order to take the highest precedence.
                        conventions.Insert(0, routingConvention);
                    }

                    return conventions.ToList().AsEnumerable();
                });
            });

            // Override ODataPathRouteConstraint with ODataPathRouteConstraintEx
            var initial = (ODataPathRouteConstraint)oDataRoute.Constraints[ODataRouteConstants.ConstraintName];
            // Without this swap the wrapper's path trimming and request publishing would not run
            // for this route.
            oDataRoute.Constraints[ODataRouteConstants.ConstraintName] = new ODataPathRouteConstraintEx(initial);

            return oDataRoute;
        }
        #endregion
    }
}
