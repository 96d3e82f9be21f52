/*
 * Serves the notifications shown to a tenant by merging two cached lists: a global one from the
 * central configuration service and a per-application one loaded through NotificationController.
 * The global list sits under one fixed key and is built on a miss by
 * LoadBRADALINNotificationBuilder. Each tenant list is inserted under its own key with a one-year
 * expiry. A failed load of either list is logged and replaced by an empty list, so readers get
 * whatever part could be loaded. The Reload methods only delete a key, and the next read rebuilds
 * it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using CentralConfig.Contract;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.InMemory.Configuration;
using ProactiveServicesAccelerator.Scripts;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.src
{
    public static class BRADALINNotificationCache
    {
        public static string FRSNOTIFICATIONCACHE = "frsopsnotificationcache";
        /// <summary>
        /// One lock object per application ID, so different tenants load in parallel but concurrent
        /// requests for the same tenant load its list only once.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _tenantLock = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        private static readonly object _globalLock = new object();
        private static readonly LogAccess _logger = new LogAccess();

        public static IList<BRADALINNotificationItem> GetNotificationFromCache(DataLayer.ISessionContext context)
        {
            BRADALINNotificationItemCache globalCache;
            BRADALINNotificationItemCache tenantCache;
            try
            {
                // On a cache miss the cache calls the builder, which reads the configuration
                // service; a null result is handled by the merge below.
                globalCache = HeatCacheController.Cache.GetValue<BRADALINNotificationItemCache>(FRSNOTIFICATIONCACHE, new LoadBRADALINNotificationBuilder());
            }
            catch (Exception exp)
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
                _logger.LogError(httpContext, exp, "Failed to load BRADALINNotification to cache");
                globalCache = new BRADALINNotificationItemCache();
            }

            try
            {
                var cacheKey = new HeatCacheKey(HeatCacheItemType.BRADALINNotification, context.ApplicationID()).ToString();
                var lockObj = _tenantLock.GetOrAdd(context.ApplicationID(), (k) => new Object());

                tenantCache = HeatCacheController.Cache.GetValue<BRADALINNotificationItemCache>(cacheKey);
                if (tenantCache == null)
                {
                    // Double-checked: the value is read again under the lock because another
                    // thread may have inserted it while this one waited.
                    lock (lockObj)
                    {
                        tenantCache = HeatCacheController.Cache.GetValue<BRADALINNotificationItemCache>(cacheKey);
                        if (tenantCache == null)
                        {
                            tenantCache = LoadBRADALINNotificationTenant(context);

                            ICacheConfiguration cacheConfiguration = new InMemoryCacheConfiguration();
                            // The expiry is a TimeSpan of about one year, so in practice the
                            // tenant list stays until ReloadBRADALINNotificationCache deletes its
                            // key.
                            cacheConfiguration.Expiration = DateTime.UtcNow.AddYears(1) - DateTime.UtcNow;

                            HeatCacheController.Cache.Insert(cacheKey, tenantCache, cacheConfiguration);
                        }

                    }
                }
            }
            catch (Exception exp)
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
                _logger.LogError(httpContext, context.GetLoggingInfo(), exp, "Failed to load BRADALINNotification to cache");
                tenantCache = new BRADALINNotificationItemCache();
            }
            // Global items come first. A tenant item is appended only if no item already in the
            // list has its RecId, and the list grows as items are added, so a repeated tenant
            // RecId is dropped too. Example: global A,B with tenant B,C,C gives A,B,C, with B
            // taken from the global list.
            var globalList = globalCache == null ? new List<BRADALINNotificationItem>() : new List<BRADALINNotificationItem>(globalCache.BRADALINNotificationItems);
            if (tenantCache != null)
            {
                foreach (var item in tenantCache.BRADALINNotificationItems)
                {
                    var addItem = true;
                    foreach (BRADALINNotificationItem itemGlobal in globalList)
                    {
                        if (itemGlobal.RecId == item.RecId)
                        {
                            addItem = false;
                        }
                    }
                    if (addItem)
                    {
                        globalList.Add(item);
                    }
                }
            }
            return globalList;
        }
        public static BRADALINNotificationItemCache LoadBRADALINNotification()
        {
            var response = ServiceFactory.GetService<IConfigServiceAPI>().GetBRADALINNotifications();

            var result = new BRADALINNotificationItemCache();
            foreach (var item in response)
            {
                // Subject and message are HTML-decoded in place on the returned items before they
                // are cached.
                item.Subject = HttpUtility.HtmlDecode(item.Subject);
                item.Message = HttpUtility.HtmlDecode(item.Message);
            }
            result.BRADALINNotificationItems = new List<BRADALINNotificationItem>(response);
            return result;
        }

        private static BRADALINNotificationItemCache LoadBRADALINNotificationTenant(DataLayer.ISessionContext context)
        {   
            var result = new BRADALINNotificationItemCache();

            var response = NotificationController.GetTenantBRADALINNotifications(context);
            foreach (var item in response)
            {
                item.Subject = HttpUtility.HtmlDecode(item.Subject);
                item.Message = HttpUtility.HtmlDecode(item.Message);
            }
            result.BRADALINNotificationItems = response;
            return result;
        }

        public static void ReloadBRADALINNotificationCache(DataLayer.ISessionContext context)
        {
            var cacheKey = new HeatCacheKey(HeatCacheItemType.BRADALINNotification, context.ApplicationID()).ToString();
            HeatCacheController.Cache.Delete(cacheKey);
        }
        public static void ReloadBRADALINNotificationCache()
        {
            HeatCacheController.Cache.Delete(FRSNOTIFICATIONCACHE);
        }
    }

    public class LoadBRADALINNotificationBuilder : ICacheItemBuilder
    {
        public T Build<T>()
        {
            // Convert.ChangeType hands back the cache object unchanged when T is
            // BRADALINNotificationItemCache; for a T it cannot convert to, it throws
            // InvalidCastException.
            return (T)Convert.ChangeType(BRADALINNotificationCache.LoadBRADALINNotification(), typeof(T));
        }
    }
    /// <summary>
    /// A new instance leaves all three lists null; GetNotificationPopup returns such an instance
    /// when no notification is active.
    /// </summary>
    public class BRADALINNotification
    {
        public List<BRADALINNotificationItem> MaintenanceNotification;
        public List<BRADALINNotificationItem> ReleaseNotification;
        public List<BRADALINNotificationItem> AllReleaseNotification;
    }
    [Serializable]
    public class BRADALINNotificationItemCache
    {
        /// <summary>
        /// Starts empty, so the fallback instances created after a load failure add no items to the
        /// merge.
        /// </summary>
        public List<BRADALINNotificationItem> BRADALINNotificationItems = new List<BRADALINNotificationItem>();
    }

}
