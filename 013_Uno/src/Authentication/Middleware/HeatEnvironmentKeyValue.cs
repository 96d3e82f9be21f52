/*
 * A named value factory run on each request by HeatEnviromentPopulationMiddleware; the constructor
 * throws ArgumentNullException if the key or factory is null.
 */
using System;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    public class HeatEnvironmentKeyValue
    {
        public HeatEnvironmentKeyValue(string key, Func<IOwinContext, object> valueFactory)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            ValueFactory = valueFactory ?? throw new ArgumentNullException(nameof(valueFactory));
        }

        public string Key { get; private set; }

        public Func<IOwinContext, object> ValueFactory { get; private set; }
    }
}
