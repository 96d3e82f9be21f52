/*
 * Test-support web methods that write and read entries in the shared cache for a tenant.
 * InsertKeys stores a token entry only when the throttling configuration flag allows the test API,
 * and otherwise returns false. GetCacheKeys lists a tenant's keys in sorted order. GetCacheItems
 * first resolves the session key into a session context. It returns items only if that session's
 * tenant configuration is marked as the configuration database. Failures in that method are logged
 * against the session's application and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Services;
using System.Web.Services;
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration;
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces;
using DataLayer;
using HEAT.Cache;
using ServiceManager.Logging;
using SaaS.Shared.Configuration;
using SaaS.WebUI.Context;
using static SaaS.WebUI.LogHelper.LogHelper;

namespace SaaS.WebUI.AdminUI.services
{
    /// <summary>Utility service for E2E test</summary>
    [WebService(Namespace = "SaaS.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class TestCacheReset : SaaS.WebUI.ServiceAPI.ServiceAPIBase
    {
	    /// <summary>
	    /// This configuration is built from the static configuration manager and is consulted on
	    /// each InsertKeys call.
	    /// </summary>
	    private readonly IThrottlingConfiguration _throttlingConfiguration =
		    new ThrottlingConfiguration(new StaticConfigurationManagerWrapper());


		/// <summary>Add key and value in cache</summary>
		/// <param name="tenantId">Tenant Id</param>
		/// <param name="token">Token</param>
		/// <param name="value">Value</param>
		[WebMethod]
        public bool InsertKeys(string tenantId, string token, string value)
        {
            if (_throttlingConfiguration.AllowTestCacheResetRuntimeApi)
            {
                // The key is built from the Token item type with the given tenant and token, so
                // the value is stored as a token entry for that tenant.
                string cacheKey = (new HeatCacheKey(HeatCacheItemType.Token, tenantId, token)).ToString();

                // With DateTime.MaxValue as the expiry date, the entry has no practical expiry and
                // stays until removed.
                HeatCacheController.Cache.Insert(cacheKey, value, HeatCacheExpirationSetting.FromDate(DateTime.MaxValue));

                return true;
            }

            // When the flag is off, the cache is not touched.
            return false;
        }

		/// <summary>Get cache keys</summary>
		/// <param name="tenantId">Tenant Id</param>
		/// <returns>cache keys</returns>
		[WebMethod]
        public string[] GetCacheKeys(string tenantId)
        {
            // Keys matched by the tenant's reset rule are sorted with the default string comparer,
            // giving a stable order between calls.
            return HeatCacheController.Cache.GetKeysByRule(new HeatCacheResetRule(tenantId)).OrderBy(k => k).ToArray();
        }

		/// <summary>Get cache keys and cache items</summary>
		/// <param name="sessionKey">Session Key</param>
		/// <param name="tenantId">Tenant Id</param>
		/// <param name="cacheItemType">Cache Item Type</param>
		/// <returns>Dictionary of cache key and cache items pairs</returns>
		[WebMethod]
        public Dictionary<string, object> GetCacheItems(string sessionKey, string tenantId, string cacheItemType)
        {
            ISessionContext sessionContext = null;

            try
            {
                // An invalid session key yields null. HasAccess then returns false, and the method
                // returns null without throwing.
                sessionContext = GetContext(sessionKey);

                if (!HasAccess(sessionContext))
                {
                    return null;
                }

                // The type name is parsed case-insensitively, so "token" and "Token" both match.
                // An unknown name throws, and the exception is logged and rethrown below.
                var itemType = (HeatCacheItemType) Enum.Parse(typeof(HeatCacheItemType), cacheItemType, true);
                var rule = new HeatCacheResetRule(tenantId, itemType);

                return HeatCacheController.Cache.GetItemsByRule(rule).OrderBy(i => i.Key).ToDictionary(i => i.Key, i => i.Value);
            }
            catch (Exception ex)
            {
                // The context may still be null if the failure came before or inside GetContext.
                // In that case ?. passes a null application id to the logging context.
                new LogAccess().LogError(SubSystemID.APPSERVER, GetLoggingContext(sessionContext?.ApplicationID()), ex);
                throw;
            }
        }

        private SessionContext GetContext(string sessionKey)
        {
			var sessionInfo = Management.ManagementInstance.ValidateSession(sessionKey, true);
	        
			if (sessionInfo == null)
	        {
		        return null;
			}

			// The context pairs the validated session with the current System.Web request.
			return new SessionContext(sessionInfo, ContextConverter.Convert(System.Web.HttpContext.Current));
        }

        private static bool HasAccess(ISessionContext sessionContext)
        {
            if (sessionContext == null)
            {
	            return false;
            }

	        // A missing configuration for the application denies access, and so does a
	        // configuration not flagged IsConfigDB.
	        var config = Management.ManagementInstance.GetConfiguration(sessionContext.ApplicationID());

	        //this session must be configDB
	        return (config != null && config.IsConfigDB);
        }
    }
}
