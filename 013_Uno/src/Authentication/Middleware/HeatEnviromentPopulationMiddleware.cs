/*
 * Base middleware that, on each request and before calling the next one, runs every configured
 * value factory in list order and passes each key and its result to the subclass's PopulateValue.
 * A null Values list populates nothing. An exception from a factory ends Invoke before the next
 * middleware runs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    public abstract class HeatEnviromentPopulationMiddleware : OwinMiddleware
    {
        private readonly HeatEnvironmentPopulationOptions options;

        protected HeatEnviromentPopulationMiddleware(OwinMiddleware next, HeatEnvironmentPopulationOptions options)
            : base(next)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override Task Invoke(IOwinContext context)
        {
            if (options.Values != null)
            {
                foreach (var item in options.Values)
                {
                    PopulateValue(item.Key, item.ValueFactory(context), context);
                }
            }

            return Next.Invoke(context);
        }

        protected abstract void PopulateValue(string key, object value, IOwinContext context);
    }
}
