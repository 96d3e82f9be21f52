/*
 * Record locking kept in Redis. A lock is a cache entry keyed by the object ID, and its value
 * joins the application ID and login ID of the session that set it. Locking writes that entry with
 * an expiry in minutes from GetTimeOutSettings. Unlocking removes it only for the same owner. The
 * locked check reports a lock only when another owner holds it. With no Redis instance, locking
 * does nothing and records read as unlocked.
 */
using System;
using System.ComponentModel;
using SaaS.WebUI.Area;
using System.Web.Services;
using ServiceManager.Logging;
using System.Web.Script.Services;
using DataLayer;
using HEAT.Cache.Redis;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using System.Configuration;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Services
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    [System.Web.Script.Services.GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public partial class RecordLocking : AdminUiWebService
    {
        private readonly static LogAccess _logger = new LogAccess();
        private const string recordlocking = "dallelix_RecordLocking";
        private RedisCache redisCacheInstance;
        private const int defaultTimeOutValue = 30;
        /// <summary>
        /// Read from the RecordLockingUseRedis app setting each time an instance is created. Only
        /// the text True, in any letter case, turns it on.
        /// </summary>
        private bool isRedisEnabled = string.Equals(ConfigurationManager.AppSettings["RecordLockingUseRedis"], "True", StringComparison.OrdinalIgnoreCase);

        private void LockRecordRedis(string objecId)
        {
            if (redisCacheInstance == null)
                redisCacheInstance = GetRedisInstance();

            if (redisCacheInstance != null)
            {
                // The owner value is the plain concatenation: application App and login u1 give
                // Appu1.
                var updatedValue = SessionContext.ApplicationID() + SessionContext.LoginID();
                redisCacheInstance.Insert(objecId, updatedValue, new HeatCacheExpirationSetting { Expiration = new TimeSpan(0, GetTimeOutSettings(), 0) });
            }
        }

        private void UnlockRecordRedis(string objecId)
        {
            if (redisCacheInstance == null)
                redisCacheInstance = GetRedisInstance();

            string cachedValue;
            if (redisCacheInstance != null && redisCacheInstance.TryGetValue<string>(objecId, out cachedValue))
            {
                var updatedValue = SessionContext.ApplicationID() + SessionContext.LoginID();
                // A lock held by another owner is left in place, and a missing entry means there
                // is nothing to delete.
                if (cachedValue.Equals(updatedValue, StringComparison.CurrentCultureIgnoreCase))
                    redisCacheInstance.Delete(objecId);
            }
        }

        private bool IsRecordLockedRedis(string objecId)
        {
            if (redisCacheInstance == null)
                redisCacheInstance = GetRedisInstance();

            if (redisCacheInstance != null)
            {
                string currentUserName;
                if (!redisCacheInstance.TryGetValue<string>(objecId, out currentUserName))
                    return false;

                var updatedValue = SessionContext.ApplicationID() + SessionContext.LoginID();
                // An entry set by this same owner counts as not locked.
                return !currentUserName.Equals(updatedValue, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        private int GetTimeOutSettings()
        {
            try
            {
                var globalConstant = GlobalConstants.getGlobalConstantByName("RecordLockingTimeOutValue", this.SessionContext, false);
                int value;
                // Falls back to 30 minutes when the constant is missing, is not an integer, or its
                // lookup throws. For example, 45 gives 45 minutes and abc gives 30. Zero and
                // negative values pass through unchanged.
                if (globalConstant != null && int.TryParse(globalConstant.Value, out value))
                    return value;
            }
            catch (Exception)
            {
                //no need to logg since we can use default value
            }

            return defaultTimeOutValue;
        }
    }
}
