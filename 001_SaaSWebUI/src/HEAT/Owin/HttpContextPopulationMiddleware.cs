using HEAT.Owin;
using Microsoft.Owin;
using Uno.Authentication.Middleware;
using Owin;
using Microsoft.Owin.Builder;

namespace HEAT.Owin
{
    /// <summary>
    /// Provides inserting to own services in Microsoft.Owin HttpContext
    /// </summary>
    public class HttpContextPopulationMiddleware : HeatEnviromentPopulationMiddleware
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpContextPopulationMiddleware" /> class.
        /// </summary>
        /// <param name="next"></param>
        /// <param name="options"></param>
        public HttpContextPopulationMiddleware(OwinMiddleware next, HeatEnvironmentPopulationOptions options)
            : base(next, options)
        {
        }

        /// <summary>
        /// Insert parsed values to initialized dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="context"></param>
        protected override void PopulateValue(string key, object value, IOwinContext context)
        {
            context.AsHttpContext().Items[key] = value;
        }
    }

    /// <summary>
    /// Class that extends IAppBuilder instance for add HttpContextPopulationMiddleware instances
    /// </summary>
    public static class HttpContextPopulationMiddlewareExtensions
    {
        /// <summary>
        /// Used for adding HttpContextPopulationMiddleware into the OWIN IAppBuilder pipeline.
        /// </summary>
        /// <param name="app">The Owin IAppBuilder object</param>
        /// <param name="values">The values to populate</param>
        public static void PopulateHttpContext(this IAppBuilder app, params HeatEnvironmentKeyValue[] values)
        {
            app.Use<HttpContextPopulationMiddleware>(new HeatEnvironmentPopulationOptions { Values = new System.Collections.Generic.List<HeatEnvironmentKeyValue>(values) });
        }
    }
}
