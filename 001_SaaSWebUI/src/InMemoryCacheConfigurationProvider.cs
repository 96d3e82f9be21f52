/*
 * Gives the in-memory cache a fresh notification strategy on each call, with performance
 * monitoring off. Its two delegates forward the keys or rules to reset to Global's runtime-cache
 * reset methods.
 */
using System;
using System.Collections.Generic;
using HEAT.Cache;
using HEAT.Cache.Contract;
using HEAT.Cache.InMemory.Configuration;
using HEAT.Hub;
using ServiceManager.Logging;

namespace SaaS.WebUI
{
    public class InMemoryCacheConfigurationProvider : IInMemoryCacheConfigurationProvider
    {
        public ICacheNotificationStrategy GetConfiguration()
        {
           var config = new InMemoryCacheConfiguration()
           {
              PerformanceMonitorEnabled = false
           };
           return config; 
        }
    }

    public partial class InMemoryCacheConfiguration : ICacheNotificationStrategy
    {
      public bool PerformanceMonitorEnabled { get; set; }
      public Action<IEnumerable<string>> NotifyServersByKey => Global.ResetRuntimeCacheByKey;
      public Action<IEnumerable<HeatCacheResetRule>> NotifyServersByRule => Global.ResetRuntimeCacheByRule;
  }
}
