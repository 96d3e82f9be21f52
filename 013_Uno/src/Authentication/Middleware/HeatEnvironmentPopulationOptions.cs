/*
 * Starts as an empty list; the middleware also tolerates null.
 */
using System.Collections.Generic;

namespace Uno.Authentication.Middleware
{
    public class HeatEnvironmentPopulationOptions
    {
        public List<HeatEnvironmentKeyValue> Values { get; set; } = new List<HeatEnvironmentKeyValue>();
    }
}
