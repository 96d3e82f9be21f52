/*
 * Gives maintenance callers static entry points that authenticate an application and then run a
 * maintenance task or read database revisions. GetAllRevisionInfo compares the expected database
 * revision with each application's actual one. Each task method calls Authenticate first, so a
 * failed authentication throws before the task is created.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Script.Serialization;
using JsonReadWrite;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using HEAT.Cache;
using SaaS.WebUI.Services;
using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    /// <summary>
    /// Expose public methods used in maintenance context
    /// </summary>
    public class SystemMaintenance
    {
        private List<string> _converterLog = new List<string>();

        /// <summary>
        /// Collects one entry per known application, together with the revision the code expects.
        /// </summary>
        public static AllRevisionInfo GetAllRevisionInfo()
        {
            var revInfo = new AllRevisionInfo();
            // Don't expect MetaDBMaintain.ExpectedDBRevision() to throw an exception
            revInfo.ExpectedDBRevision = MetaDBMaintain.ExpectedDBRevision();

            foreach (var app in SaaS.WebUI.Management.ManagementInstance.GetAllApplicationNames())
            {
                AppRevisionInfo appInfo = new AppRevisionInfo() { AppId = app.Name, AppDisplayName = app.DisplayName };
                // Errors are captured per application, so one failing tenant does not stop the
                // loop. On failure AppDBRevision stays null and ErrorMessage holds the reason.
                try
                {
                    using (var connection = new Connection(Authenticate(appInfo.AppId)))
                    {
                        appInfo.AppDBRevision = MetaDBMaintain.GetDBRevision(connection);
                    }
                }
                catch (Exception ex)
                {
                    appInfo.ErrorMessage = ex.Message;
                }
                revInfo.AppRevisions.Add(appInfo);
            }
            return revInfo;
        }

        /// <summary>
        /// Returns connection parameters for the tenant's session. It throws when AuthenticateAPI
        /// returns null.
        /// </summary>
        private static ConnectionParams Authenticate(string appId)
        {
            var sessionInfo = Management.ManagementInstance.AuthenticateAPI(appId, false);

            if (sessionInfo == null)
                throw new Exception("Client IP is not authorized"); // Client IP not recognized or revoked

            return ODB.GetConnectionParams(sessionInfo.TenantId, sessionInfo.SessionId);
        }

        /// <summary>
        /// The parameters are not passed on. The call matters because an authentication failure
        /// throws before the upgrade task is built and run. The three methods below follow the same
        /// pattern.
        /// </summary>
        public static string UpgradeDB(string appId)
        {
            var connParams = Authenticate(appId);
            return new SystemTableUpgradeTask(appId).Run();
        }

        public static string SyncDBWithMetadata(string appId)
        {
            var connParams = Authenticate(appId);
            return new SyncDBWithMetaDataTask(appId).Run();
        }

        public static string CheckAppMetadata(string appId)
        {
            var connParams = Authenticate(appId);
            return new CheckAppMetadataIntegirtyTask(appId).Run();
        }

        internal static string CheckEmbeddedGrids(string appId)
        {
            var connParams = Authenticate(appId);
            return new CheckEmbeddedGrids(appId).Run();
        }
    }
}
