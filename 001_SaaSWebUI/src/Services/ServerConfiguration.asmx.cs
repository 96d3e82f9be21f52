/*
 * Admin script service for SQL Server full-text search settings. It lists word-breaker languages,
 * reads and sets the default language, lists the indexes, starts a rebuild and reports the
 * rebuild's state. Each call creates a new ServerConfigurationController over the caller's
 * SessionContext. RebuildFullTextIndexes starts the rebuild on a background task and returns at
 * once. The task reports progress through the controller's UpdateFullTextIndexesRebuildState, and
 * clients read it back with GetFullTextIndexesRebuildState. A per-tenant lock object and the
 * tenant single-task key "FTIR" keep a second rebuild from starting while one holds the key.
 */
namespace SaaS.WebUI.Services
{
    using DataLayer;
    using DataLayer.Security.SecurityHistory;
    using MetaDataDefinition.Revisions.R1;
    using SaaS.WebUI.AdminUI.Controllers;
    using ServiceManager.Logging;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using SQL = System.Data.SqlClient;
    using Meta = DataLayer.Meta;
    using Controllers = SaaS.WebUI.AdminUI.Controllers;
    using System.Web.Http;

    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public sealed class ServerConfiguration : AdminUiWebService
    {
        /// <summary>
        /// Static, so it is shared by every instance of the service. It maps an application id to
        /// the object used as that tenant's lock. Entries are added on first use and are not
        /// removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Object> tenantSyncObject = new ConcurrentDictionary<string, Object>();

        public ServerConfiguration() : base()
        {
        }

        public ServerConfiguration(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod(Description = "Provides a list of languages whose word breakers are registered with database server.", EnableSession = false)]
        public object[] GetFullTextLanguages()
        {
            SessionAssert();
            AdminRightsAssert();

            var componentsData = new ServerConfigurationController(SessionContext)
                      .GetFullTextLanguages()
                      .ToArray();

            return componentsData;
        }

        [WebMethod(Description = "Gets a default language value for full-text indexed columns.", EnableSession = false)]
        public object GetDefaultFullTextLanguage()
        {
            SessionAssert();
            AdminRightsAssert();

            var msConfigurationService = new ServerConfigurationController(SessionContext);
            // The tenant's chosen LCID and the server's default LCID are both returned, so the
            // client can show the default it falls back to.
            var id = msConfigurationService.GetDefaultFullTextLanguageLCID();
            var serverDefaultLCID = msConfigurationService.GetServerDefaultFullTextLanguageLCID();
            return new
            {
                id,
                serverDefaultLCID
            };
        }

        [WebMethod(Description = "Sets a default language value for full-text indexed columns.", EnableSession = false)]
        public void SetDefaultFullTextLanguage(int? id)
        {
            SessionAssert();
            AdminRightsAssert();

            var changeLogState = WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, tableReference: "Frs_system_settings#");

            // A null id is passed as -1, so the controller always receives an int.
            new ServerConfigurationController(SessionContext)
                .SetDefaultFullTextLanguage(id ?? -1, changeLogState);
        }

        [WebMethod(Description = "Gets all full-text indexes defined for business objects.", EnableSession = false)]
        public object[] GetFullTextIndexes()
        {
            SessionAssert();
            AdminRightsAssert();

            var componentsData = new ServerConfigurationController(SessionContext)
                       .GetBusinessObjectsFullTextIndexes()
                       .ToArray();

            return componentsData;
        }

        [WebMethod(Description = "Rebuilds all full-text indexes defined for business objects and sets specified language for its columns.", EnableSession = false)]
        public void RebuildFullTextIndexes(int id)
        {
            SessionAssert();
            AdminRightsAssert();
            // This is created outside the try, so both the catch block and the fault continuation
            // can log through it.
            var logAccess = new LogAccess();
            try
            {
                ISessionContextEx sessionContext;

                // The lock is per tenant. Two requests for the same tenant in this process cannot
                // run the single-task check and acquire at the same time, while other tenants are
                // not blocked.
                lock (tenantSyncObject.GetOrAdd(SessionContext.ApplicationID(), _ => new object()))
                {
                    // The session context is captured in a local, so the background task and its
                    // continuations use this value instead of reading the property later.
                    sessionContext = SessionContext;
                    SingleTaskController.SingleTaskLock singleTaskLock = SingleTaskController.TenantLockKey("FTIR", sessionContext);
                    // A null lock means the "FTIR" key is already held for this tenant. The
                    // exception thrown here is logged and rethrown by the catch below.
                    if (singleTaskLock == null)
                    {
                        throw new InvalidOperationException("The full-text indexes rebuild is already running.");
                    }

                    if (string.IsNullOrEmpty(singleTaskLock.Id))
                    {
                        throw new InvalidOperationException("The single task identifier cannot be null or empty.");
                    }

                    var serverConfigurationController = new ServerConfigurationController(sessionContext);
                    // ToList reads the table list on the request thread, before the background
                    // task starts.
                    var tables = serverConfigurationController.GetFullTextIndexedTables().ToList();

                    // The task is not awaited. The web method returns while the rebuild keeps
                    // running, and progress has to be polled.
                    Task task = Task.Run(() =>
                    {
                        // Progress invokes UpdateFullTextIndexesRebuildState for each state that
                        // the rebuild reports.
                        var progress = new Progress<FullTextIndexesRebuildState>(serverConfigurationController.UpdateFullTextIndexesRebuildState);
                        serverConfigurationController.RebuildFullTextIndexes(tables, id, progress);
                    });

                    task.ContinueWith(
                   t =>
                   {
                       // t.Exception is non-null here because this continuation runs only when the
                       // task faulted. Flatten unwraps nested aggregates, so each inner error is
                       // logged on its own.
                       foreach (var ex in t.Exception.Flatten().InnerExceptions)
                       {
                           logAccess.LogError(SubSystemID.FullTextIndexRebuild, LoggingContext.FromSessionContext(sessionContext), ex, "Rebuilding the full-text indexes failed. ");
                       }
                   },
                   TaskContinuationOptions.OnlyOnFaulted);

                    // This continuation has no options, so it runs after success or failure and
                    // always releases the tenant key.
                    task.ContinueWith(_ => SingleTaskController.TenantReleaseKey(singleTaskLock, sessionContext));
                }
            }
            catch (Exception ex)
            {
                // This catches only failures on the request thread, such as a rebuild already
                // running. Errors inside the task are logged by the fault continuation instead.
                logAccess.LogError(SubSystemID.FullTextIndexRebuild, LoggingContext.FromSessionContext(SessionContext), ex, "Rebuilding the full-text indexes failed. ");
                throw;
            }
        }

        [WebMethod(Description = "Gets state of full-text indexes rebuild process.", EnableSession = false)]
        public object GetFullTextIndexesRebuildState()
        {
            SessionAssert();
            AdminRightsAssert();

            try
            {
                return new ServerConfigurationController(SessionContext).GetFullTextIndexesRebuildState();
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.FullTextIndexRebuild, LoggingContext.FromSessionContext(SessionContext), ex, "Checking the full-text indexes rebuild state failed. ");               

                throw;
            }
        }
    }
}
