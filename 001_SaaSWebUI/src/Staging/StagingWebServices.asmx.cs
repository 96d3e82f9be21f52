/*
 * Serves staging operations over ASMX. CreateNewTenantStagingInstance drives a
 * CreateStagingInstance through its steps in a fixed order. The web methods convert session keys
 * into session contexts, pass them with source records to DefinitionsUpdateManager to list
 * differences, resolve conflicts or apply definitions, and return each difference as a JSON
 * string. The compressed variants decompress the records and then delegate to their uncompressed
 * counterparts.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Security.Principal;
using SaaS.WebUI.Management;
using SaaS.WebUI.Context;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using ServiceManager.Logging;
using HEAT.Form.Core;
using SaaS.WebUI.Staging.src;
using SpreadsheetGear; 
using DataLayer;
using JsonReadWrite;

namespace SaaS.WebUI.Staging
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public partial class StagingWebServices : System.Web.Services.WebService
    {

        /// <summary>
        /// This gets called to create the Staging Instance
        /// </summary>
        /// <param name="tenantSessionContext">Authenticated session of the tenant</param>
        /// <param name="userHostAddress">Tenant host address</param>
        /// <returns></returns>
        public string CreateNewTenantStagingInstance(ISessionContext tenantSessionContext, string userHostAddress)
        {
            // Any failure throws instead of setting status, so the method either returns
            // "Complete" or throws.
            var status = "Incomplete";
            
            try
            {
                // The staging context starts as null; RestoreBackupIntoStaging creates it before
                // any step that reads it.
                var createInstance = CreateStagingInstance(tenantSessionContext, null, userHostAddress);
                // The order matters. Server info feeds every step, the old database is dropped
                // before the restore, and the backup file and timestamp must exist before the
                // restore and the history entry.
                createInstance.GetServerInfo();
                createInstance.CleanOutStaging();
                createInstance.BackupProduction();
                createInstance.RestoreBackupIntoStaging();
                createInstance.UpdateTenantRecord();
                createInstance.UpdateStagingHistoryRecord();
                createInstance.SetLockoutModeTrue();
                // Maintenance mode is switched back off whatever happens in the email, user and
                // report steps. A failure before SetLockoutModeTrue skips this block, so the flag
                // is never set in that case.
                try
                {

                createInstance.TurnOffInboundEmailForUsers();
                createInstance.DisableNonAdminUsers();
                try
                {
                    // Report provisioning errors are logged with the host address and then
                    // swallowed, so staging still finishes as "Complete".
                    createInstance.ProvisionReports();
                }
                catch (Exception exp)
                {
                    LogAccess rec = new LogAccess();
                    rec.LogError(SubSystemID.APP_RULE, LoggingContext.FromSessionContext(tenantSessionContext), exp, "Error in Report Provisioning",
                        userHostAddress);
                }
                
                }
                finally
                {
                    createInstance.SetLockoutModeFalse();
                }
            }
            catch (Exception exp)
            {
                // Callers receive a plain Exception carrying only the original message, without
                // the inner exception or its type.
                throw new Exception(exp.Message);
            }
            if (status.CompareTo("Incomplete") == 0)
            {
                status = "Complete";
            }
            return status;
        }

        /// <summary>
        /// The tenant's own connection string supplies the server, catalog and credentials. The
        /// backup location is read from configuration by ApplicationID, and a null location stops
        /// the process before any instance is built. The empty target names let GetServerInfo
        /// derive the staging server and database names.
        /// </summary>
        public static CreateStagingInstance CreateStagingInstance(ISessionContext tenantSessionContext, ISessionContext stagingSessionContext, string userHostAddress)
        {
            ParsedConnectionString parsedConnectionString = new ParsedConnectionString(ODB.GetConnectionParams(tenantSessionContext).ConnectionString);
            var configApi = ServiceFactory.GetService<IConfigServiceAPI>();
          var dbBackupLocation = configApi.ActiveTenantBackupLocation( tenantSessionContext.ApplicationID());
            if (dbBackupLocation == null )
            {
                throw new Exception("No database backup location specified in configuration database. Please contact support.");                    
            }
            return new CreateStagingInstance(parsedConnectionString.Server, parsedConnectionString.InitialCatalog, parsedConnectionString.UserId, parsedConnectionString.Password, 
                                                            "", "", dbBackupLocation,                                                        
                                                        tenantSessionContext, stagingSessionContext, configApi);
        }

        private ISessionContext SessionContextFromSessionKey(string sessionKeyString)
        {
            // The key is validated through ManagementInstance, and HttpContext.Current is
            // converted for the session. This works only inside a live web request.
            SessionInfo sessionInfo = ManagementInstance.ValidateSession(sessionKeyString, true, null);
            Microsoft.AspNetCore.Http.HttpContext aspnetContext = ContextConverter.Convert(HttpContext.Current);
            return new SessionContext(sessionInfo, aspnetContext);
        }


        [WebMethod]
        public ClientDataRecord[] GetDefinitions(string sessionKey)
        {
            return DefinitionsUpdateManager.GetDefinitions(SessionContextFromSessionKey(sessionKey));
        }

        [WebMethod]
        public string[] GetDifferencesBetweenTenants(string sourceTenantKey, string targetTenantKey)
        {
            // Both tenants are resolved from their own keys; each difference is simplified and
            // then serialized to one JSON string.
            return DefinitionsUpdateManager.GetAllDifferences(SessionContextFromSessionKey(sourceTenantKey), SessionContextFromSessionKey(targetTenantKey))
                .ToSimpleDifferences().Select(s => JsonObject.ObjectToJson(s)).ToArray();
        }

        [WebMethod]
        public string[] GetDifferencesWithCompressedPackage(CompressedDataRecord[] compressedSourceRecords, string targetTenantKey, string cleanPackageName)
        {
            DataRecord[] rawSourceRecords = compressedSourceRecords.Select(r => r.ToDataRecord()).ToArray();
            return GetDifferencesWithPackage(rawSourceRecords, targetTenantKey, cleanPackageName);
        }

        [WebMethod]
        public string[] GetDifferencesWithPackage(DataRecord[] sourceRecords, string targetTenantKey, string cleanPackageName)
        {
            return DefinitionsUpdateManager.GetAllDifferences(sourceRecords, SessionContextFromSessionKey(targetTenantKey))
                .ToSimpleDifferences().Select(s => JsonObject.ObjectToJson(s)).ToArray();
        }

        [WebMethod]
        public string[] GetDifferencesWithCompressedPackageAndResolveConflicts(CompressedDataRecord[] sourceRecords, string targetTenantKey, string cleanPackageName, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            var targetSessionContext = SessionContextFromSessionKey(targetTenantKey);
            // When no merge operations are sent, the target tenant's defaults are used.
            if (tableMergeOperations == null)
            {
                tableMergeOperations = DefinitionsUpdateManager.GetDefaultTableMergeOperations(targetSessionContext);
            }
            DataRecord[] rawSourceRecords = sourceRecords.Select(r => r.ToDataRecord()).ToArray();
            return DefinitionsUpdateManager.ResolveConflicts(rawSourceRecords, targetSessionContext, cleanPackageName, tableMergeOperations)
                .ToSimpleDifferences().Select(s => JsonObject.ObjectToJson(s)).ToArray();
        }

        [WebMethod]
        public string ApplyCompressedDefinitionsToTarget(CompressedDataRecord[] sourceRecords, string targetTenantKey, string cleanPackageName, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            DataRecord[] rawSourceRecords = sourceRecords.Select(r => r.ToDataRecord()).ToArray();
            return ApplyDefinitionsToTarget(rawSourceRecords, targetTenantKey, cleanPackageName, tableMergeOperations);
        }

        [WebMethod]
        public string ApplyDefinitionsToTarget(DataRecord[] sourceRecords, string targetTenantKey, string cleanPackageName, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            var targetSessionContext = SessionContextFromSessionKey(targetTenantKey);
            return DefinitionsUpdateManager.ApplyDefinitionsToTarget(sourceRecords, targetSessionContext, cleanPackageName, tableMergeOperations);
        }

        [WebMethod]
        public AsmxDictionary<string, MetadataMergeOperation> GetDefaultTableMergeOperations(string tenantUrl)
        {
            // This method takes a tenant URL instead of a session key and builds a staging-tenant
            // context from it.
            return DefinitionsUpdateManager.GetDefaultTableMergeOperations(StagingUtilities.createStagingTenantSessionContext(tenantUrl));
        }
    }

    public partial class AsmxDictionaryEntry<TKey, TValue>
    {
        public TKey Key { get; set; }
        public TValue Value { get; set; }
        /// <summary>
        /// Joins the pair with a comma; for example, Key "A" with Value 3 gives "A,3".
        /// </summary>
        public override string ToString() { return String.Format("{0},{1}", Key, Value); }
    }
}
