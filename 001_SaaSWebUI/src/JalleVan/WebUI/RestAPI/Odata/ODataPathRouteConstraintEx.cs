/*
 * Wraps the standard OData path route constraint so that each match first strips a leading segment
 * from the OData path, then exposes the match arguments on a thread-static context for the length
 * of the call, and then defers to the wrapped constraint. A failed match is not reported as false:
 * it becomes an HttpResponseException carrying a custom error response. The error is logged when
 * the request carries a session context. DynamicModelHelper installs this wrapper and reads
 * Current from its scoped model factory.
 */
using DataLayer;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using JalleVan.WebUI.RestAPI.Handlers;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Routing;
using SaaS.WebUI.RestAPI.Handlers;
using ContextConst = SaaS.WebUI.ContextConst;

namespace JalleVan.WebUI.RestAPI.Odata
{
    public sealed class ODataPathRouteConstraintEx : ODataPathRouteConstraint
    {
        #region Private
        /// <summary>
        /// The original constraint; all real path validation is delegated to it.
        /// </summary>
        private readonly ODataPathRouteConstraint _inner;

        /// <summary>
        /// One value per thread, so requests on different threads do not see each other's context;
        /// it is non-null only while Match runs on that thread.
        /// </summary>
        [ThreadStatic]
        private static RouteMatchContext _current;
        #endregion


        #region Public
        public static RouteMatchContext Current => _current;
        #endregion


        #region Constructor
        /// <summary>
        /// Customized Constructor with ODataPathRouteConstraint
        /// </summary>
        /// <param name="pathRouteConstraint"></param>
        public ODataPathRouteConstraintEx(ODataPathRouteConstraint pathRouteConstraint)
            : base(pathRouteConstraint.RouteName)
        {
            _inner = pathRouteConstraint ?? throw new ArgumentNullException();
        }
        #endregion


        #region Public Methods

        /// <summary>
        /// Custom Odata Path Route Constraint Match Odata Service
        /// </summary>
        /// <param name="request">HttpRequestMessage request</param>
        /// <param name="route">IHttpRoute</param>
        /// <param name="parameterName">String</param>
        /// <param name="values">IDictionary<string, object></param>
        /// <param name="routeDirection">HttpRoute Direction</param>
        /// <returns>bool is request validated or not</returns>
        /// <exception cref="HttpResponseException">HttpResponseException while user authentication failed</exception>
        public override bool Match(HttpRequestMessage request, IHttpRoute route, string parameterName, IDictionary<string, object> values, HttpRouteDirection routeDirection)
        {
            // Returns true or throws, never false: OPTIONS requests pass straight through without
            // trimming, without Current and without the inner check, and a failed inner match is
            // raised as an exception that the catch turns into an HttpResponseException.
            try
            {
                // allow options request
                if (request.Method == HttpMethod.Options) return true;
                var odataPath = string.Empty;

                // trim the schema urn path
                if (values.TryGetValue(ODataRouteConstants.ODataPath, out var _value))
                    if (!string.IsNullOrEmpty(odataPath = _value as string))
                    {
                        // Drops everything up to and including the first slash, e.g.
                        // abc/Accounts(1) becomes Accounts(1); a path with no slash (-1) or one
                        // starting with a slash (0) is left as is.
                        var indexPath = odataPath.IndexOf('/');
                        if (indexPath > 0) values[ODataRouteConstants.ODataPath] = odataPath.Substring(indexPath + 1);
                    }

                // Set Route Match Context
                _current = new RouteMatchContext(request, route, parameterName, values, routeDirection);

                // if valid then return true
                if (_inner.Match(request, route, parameterName, values, routeDirection))
                    return true;

                // throw exception if failed
                throw new ApplicationException("Invalid Path");
            }
            catch (Exception ex)
            {
                // throw exception when validation is failed
                throw ThrowException(request, ex);
            }
            finally
            {
                // Current is set just before the inner match so that the scoped EDM model factory,
                // resolved during it, can read the request; the context holds the same values
                // dictionary, so it sees the trimmed path. Clearing it here on success and failure
                // alike keeps one request's context from reaching the next request handled on this
                // thread.
                _current = null;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Exception Handler for Custom Odata Path Route Constraint
        /// </summary>
        /// <param name="request">HttpRequestMessage request</param>
        /// <param name="ex">Exception ex</param>
        /// <returns></returns>
        private static Exception ThrowException(HttpRequestMessage request, Exception ex)
        {
            // Default error when no session context is present; it is replaced below by ISM_4004
            // with the exception message once the error can be logged against an application.
            IHttpActionResult action = new CustomExceptionHandler("ISM_4001").response;
            ISessionContext sessionContext = null;

            if (request.Properties.TryGetValue(ContextConst.SessionContext, out var _value))
                sessionContext = _value as ISessionContext;

            if(sessionContext is not null)
            {
                new LogAccess().LogError("APP-ODA-05400", SubSystemIds.WebAdmWorkbench, new LoggingContext(sessionContext.ApplicationID()), ex, "CustomODataPathRouteConstraint- Exception found at CustomODataPathRouteConstraint");
                action = new CustomExceptionHandler("ISM_4004", ex.Message).response;
            }

            // The response is read synchronously through Result; if ex is already an
            // HttpResponseException the built response is discarded and ex is returned unchanged.
            var response = action.ExecuteAsync(CancellationToken.None);

            return ex is HttpResponseException
               ? ex
               : new HttpResponseException(response.Result);
        }
        #endregion

        #region RouteMatchContext
        /// <summary>
        /// Read-only snapshot of the arguments of the Match call in progress, exposed through
        /// Current.
        /// </summary>
        public sealed class RouteMatchContext
        {
            #region Public
            public HttpRequestMessage Request { get; private set; }

            public IHttpRoute Route { get; private set; }

            public string ParameterName { get; private set; }

            public IDictionary<string, object> Values { get; private set; }

            public HttpRouteDirection RouteDirection { get; private set; }
            #endregion

            #region Protected

            internal RouteMatchContext(HttpRequestMessage request, IHttpRoute route, string parameterName, IDictionary<string, object> values, HttpRouteDirection routeDirection)
            {
                Request = request;
                Route = route;
                ParameterName = parameterName;
                Values = values;
                RouteDirection = routeDirection;
            }
            #endregion
        }
        #endregion
    }
}
