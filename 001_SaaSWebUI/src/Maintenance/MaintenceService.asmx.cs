/*
 * Exposes maintenance operations as an ASMX web service that script clients can call. Most methods
 * delegate directly to SystemMaintenance, which authenticates the application before starting the
 * task. CheckProgress lets a caller poll a task by ID. The meta-revision methods talk to the
 * central configuration service, and setting a revision first resets the HEAT cache for that
 * tenant.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Script.Serialization;
using JsonReadWrite;
using AppServer.CacheNotifications.MessageContent;
using Microsoft.Web.Administration;
using ServiceManager.Service.Common;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Maintenance
{
    using CentralConfig = global::CentralConfig.Contract;

    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class MaintenanceService : System.Web.Services.WebService
    {
        /// <summary>
        /// Resolved once per service instance in the constructor and used by GetMetaRevision.
        /// </summary>
        CentralConfig.IConfigServiceAPI configServiceAPI = null;

        public MaintenanceService()
        {
            configServiceAPI = ServiceFactory.GetService<CentralConfig.IConfigServiceAPI>();
        }

        [WebMethod]
        public AllRevisionInfo GetAllRevisionInfo()
        {
            return SystemMaintenance.GetAllRevisionInfo();
        }

        [WebMethod]
        public string RelocateAttachments(string appId)
        {
            throw new NotImplementedException("Implemented as a sql script.");
        }

        [WebMethod]
        public string UpgradeDB(string appId)
        {
            return SystemMaintenance.UpgradeDB(appId);
        }

        [WebMethod]
        public string SyncDBWithMetadata(string appId)
        {
            return SystemMaintenance.SyncDBWithMetadata(appId);
        }

        [WebMethod]
        public string CheckAppMetadata(string appId)
        {
            return SystemMaintenance.CheckAppMetadata(appId);
        }

        /// <summary>
        /// Looks up a running or finished maintenance task by the task ID string.
        /// </summary>
        [WebMethod]
        public TaskStatus CheckProgress(string taskId)
        {
            return MaintenanceTask.CheckProgress(taskId);
        }

        [WebMethod]
        public static string ConverterStart()
        {
            return null;
        }

        [WebMethod]
        public static string ConverterStatus()
        {
            return null;
        }

        [WebMethod]
        public string CheckEmbeddedGrids(string appId)
        {
            return SystemMaintenance.CheckEmbeddedGrids(appId);
        }

        /// <summary>
        /// Clears the tenant's cached entries before storing the new revision.
        /// </summary>
        [WebMethod]
        public void SetMetaRevision(string appId, int metaRevision)
        {
            var key = SecurityController.GetTenantCofigurationCacheKey(appId);
            key.ToString();
            // The reset rule is built from the application ID, so only that tenant's cache is
            // targeted.
            var ruleToClear = new HEAT.Cache.HeatCacheResetRule(appId);
            HEAT.Cache.HeatCacheController.Cache.ResetCache(new[] { ruleToClear });
            var configServiceAPI = ServiceFactory.GetService<CentralConfig.IConfigServiceAPI>();
            configServiceAPI.SetMetaRevision(appId, metaRevision);
        }

        /// <summary>
        /// Returns the tenant's MetaRevision. It returns -1 when no active tenant exists for the
        /// ID, so callers can tell a missing tenant from any stored revision.
        /// </summary>
        [WebMethod]
        public int GetMetaRevision(string appId)
        {
            var tenant = configServiceAPI.GetActiveTenantById(appId);
            if (tenant != null)
            {
                return tenant.MetaRevision;
            }
            return -1;
        }

        [WebMethod]
        public string GetBinRevision()
        {
            return "723";
        }
    }
}
