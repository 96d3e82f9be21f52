/*
 * Supplies callbacks that pass removed keys or reset rules on to other servers, plus a monitoring
 * flag.
 */
using System;
using System.Collections.Generic;

namespace HEAT.Cache.Contract
{
    public interface ICacheNotificationStrategy
    {
        bool PerformanceMonitorEnabled { get; }

        Action<IEnumerable<string>> NotifyServersByKey { get; }

        Action<IEnumerable<HeatCacheResetRule>> NotifyServersByRule { get; }
    }
}
