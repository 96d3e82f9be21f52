/*
 * Runs tenant staging tasks for administrators: creating a staging instance, pushing staging to
 * production, reporting staging state and dismissing a failure message. The create and push
 * methods each save a progress message, start the long work on a thread-pool item, and return at
 * once with the result of GetStagingInfo. The progress or error status is kept as JSON under one
 * default user option key. GetStagingInfo gives that saved status priority over the staging
 * history table, so callers see the running task or its failure until it is cleared. A successful
 * task clears the status; a failed one replaces it with an error message that stays until
 * DismissErrorMessage removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Web;
using DataLayer;
using SaaS.Administration.Manager;
using JsonReadWrite;
using SaaS.WebUI.Management;
using SaaS.WebUI.Staging;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public partial class StagingAPI : AppWebService
    {
        public StagingAPI()
        {
        }

        /// <summary>
        /// Passes the given ASP.NET Core HttpContext on to the AppWebService base.
        /// </summary>
        public StagingAPI(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        /// <summary>
        /// The progress status is saved before the work is queued, so the GetStagingInfo call at
        /// the end normally returns that message rather than the history record.
        /// </summary>
        [WebMethod(Description = "Create staging instance", EnableSession = false)]
        public StagingInfo CreateStaging()
        {
            SessionAssert(500);
            AdminRightsAssert();

            // The session context and host address are read into locals while the request is still
            // active, because the queued delegate runs on a pool thread after this method has
            // returned.
            var sessionContext = SessionContext;
            SaveOperationStatus(new StagingInfo { Status = "Creating Staging Instance..." }, sessionContext);

            string userHostAddress = HttpContext.Current.Request.UserHostAddress;

            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object stateInfo)
            {
                try
                {
                    // confirm that the management instance is not a staging instance
                    var tenantConfig = ManagementInstance.GetConfiguration(sessionContext.ApplicationID());
                    // This exception is handled by the catch below like any other failure, so the
                    // caller sees it as a stored error status and not as a web service fault.
                    if (tenantConfig.Status == "Staging")
                    {
                        throw new ApplicationException("Tenant in Staging mode.");
                    }


                    Staging.StagingWebServices staging = new StagingWebServices();

                    // Set the TX ID on the new Session Context
                    ChangeLogger.SetTxIdInSessionContext(sessionContext);

                    staging.CreateNewTenantStagingInstance(sessionContext, userHostAddress);

                    // Saving null removes the stored status, so later GetStagingInfo calls fall
                    // back to the most recent history record.
                    SaveOperationStatus(null, sessionContext);
                }
                catch (Exception e)
                {
                    // The error is logged, then stored as the status with IsErrorMessage set. Its
                    // text is the fixed prefix, the current UTC time, the UTC zone display name,
                    // an HTML line break and the exception message.
                    _logger.LogFatal(sessionContext.ApplicationID(), e);

                    var newStatus = new StagingInfo();
                    newStatus.IsErrorMessage = true;

                    StringBuilder sb = new StringBuilder();
                    sb.Append("Error occured during creating staging at ");
                    sb.Append(DateTime.UtcNow.ToString());
                    sb.Append(" ");
                    sb.Append(TimeZoneInfo.Utc.DisplayName);
                    sb.Append(":<br/>");
                    sb.Append(e.Message);
                    newStatus.Status = sb.ToString();

                    SaveOperationStatus(newStatus, sessionContext);
                }
              });

            return GetStagingInfo();
        }

        /// <summary>
        /// Same pattern as CreateStaging, except that it does not check whether the tenant is
        /// already in staging mode before starting.
        /// </summary>
        [WebMethod(Description = "Push staging definitions to production", EnableSession = false)]
        public StagingInfo PushStagingToProduction()
        {
            SessionAssert(500);
            AdminRightsAssert();

            var sessionContext = SessionContext;
            SaveOperationStatus(new StagingInfo { Status = "Pushing Staging to Production..." }, sessionContext);

            string userHostAddress = HttpContext.Current.Request.UserHostAddress;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object stateInfo)
            {
                try
                {
                    StagingWebServices staging = new StagingWebServices();
                    ChangeLogger.SetTxIdInSessionContext(sessionContext);
                    staging.PushStagingToProduction(sessionContext);
                    // StagingMgr is given a "Clearing status" update with the value 50 before the
                    // saved status is removed.
                    StagingMgr.UpdateStagingStatus(sessionContext, "Clearing status", 50);
                    SaveOperationStatus(null, sessionContext);
                }
                catch (Exception e)
                {
                    _logger.LogFatal(sessionContext.ApplicationID(), e);

                    var newStatus = new StagingInfo();
                    newStatus.IsErrorMessage = true;

                    StringBuilder sb = new StringBuilder();
                    sb.Append("Error occured during pushing staging to production at ");
                    sb.Append(DateTime.UtcNow.ToString());
                    sb.Append(" ");
                    sb.Append(TimeZoneInfo.Utc.DisplayName);
                    sb.Append(":<br/>");
                    sb.Append(e.Message);
                    newStatus.Status = sb.ToString();
                    
                    SaveOperationStatus(newStatus, sessionContext);
                }
            });

            return GetStagingInfo();
        }
        
        /// <summary>
        /// Returns the first case that applies. If this tenant is a staging environment, it returns
        /// only that flag. Otherwise it returns a saved in-progress or error status if there is
        /// one, then the latest history record. If none of these applies, it returns null.
        /// </summary>
        [WebMethod(Description = "Get staging information", EnableSession = false)]
        public StagingInfo GetStagingInfo()
        {
            SessionAssert(500);
            AdminRightsAssert();

            StagingInfo operationInProgress = LoadOperationStatus();
            var mgmtConfig = ManagementInstance.GetConfiguration(SessionContext.ApplicationID());
            if (mgmtConfig.IsStagingEnvironment)
            {
                return new StagingInfo { IsStagingEnvironment = true };
            }
            else if (operationInProgress != null)
            {
                return operationInProgress;
            }

            // Get the staging info, if any
            StagingInfo returnInfo = null;
            using (DataLayer.IConnection conn = new DataLayer.Connection(SessionContext))
            {
                var record = MostRecentStagingHistoryRecord(conn);
                if (record != null)
                {
                    // The staging instance name comes from the central config service for this
                    // application, not from the history record.
                    string stagingAppId = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().StagingTenantApplicationId(SessionContext.ApplicationID());
                    returnInfo = new StagingInfo
                    {
                        TimeStagingCreated = (DateTime)record["TimeBackupTaken"],
                        StagingCreatedBy = (string)record["CreateStagingUserId"],
                        StagingInstanceName = stagingAppId,

                        TimeStagingPushedToProduction = (DateTime?)record["TimeRestoreToProductionCompleted"],
                        StagingPushedBy = (string)record["PushToProductionUserId"],
                    };
                }
            }

            return returnInfo;
        }

        /// <summary>
        /// Clears the saved status only when it is an error. An in-progress message is left in
        /// place, so a running task keeps reporting its progress.
        /// </summary>
        [WebMethod(EnableSession = false)]
        public StagingInfo DismissErrorMessage()
        {
            SessionAssert(500);
            AdminRightsAssert();

            StagingInfo operationInProgress = LoadOperationStatus();
            if (operationInProgress != null && operationInProgress.IsErrorMessage)
            {
                SaveOperationStatus(null, SessionContext);
            }

            return GetStagingInfo();
        }

        #region Private implementation

        /// <summary>
        /// One static logger is shared by all instances and by the queued background delegates.
        /// </summary>
        static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Selects five history columns, sorted by TimeBackupTaken newest first, and returns the
        /// first row as a column-to-value dictionary. It returns null when the history table is
        /// empty. The sort uses columns[1], so the array order must keep TimeBackupTaken in that
        /// position.
        /// </summary>
        private static IDictionary<string, object> MostRecentStagingHistoryRecord(IConnection conn)
        {
            DataLayer.QuerySyntax.Table table = new DataLayer.QuerySyntax.Table(SaaS.WebUI.Staging.Table.HistoryTable.TableName);
            var columns = new string[] 
            { 
                SaaS.WebUI.Staging.Column.HistoryRecId.FieldName, 
                SaaS.WebUI.Staging.Column.TimeBackupTaken.FieldName,
                SaaS.WebUI.Staging.Column.CreateStagingUserId.FieldName, 
                SaaS.WebUI.Staging.Column.TimeRestoreToProductionCompleted.FieldName,
                SaaS.WebUI.Staging.Column.PushToProductionUserId.FieldName 
            };
            // retreive most recent staging history record
            Query q = new Query(null, conn);
            q.AddTable(table);
            q.AddField(columns[0]);
            q.AddField(columns[1]);
            q.AddField(columns[2]);
            q.AddField(columns[3]);
            q.AddField(columns[4]);
            q.AddOrderBy(r => r[columns[1]], MetaDataDefinition.OrderByDirection.Desc);

            return (QueryBuilder.QueryToDictionaries(columns, q)).FirstOrDefault();
        }

        /// <summary>
        /// Opens its own connection from the session context. This lets background delegates call
        /// it after the request's connection is gone.
        /// </summary>
        private static void SaveOperationStatus(StagingInfo status, ISessionContext sessionContext)
        {
            using (DataLayer.Connection conn = new DataLayer.Connection(sessionContext))
            {
                SaveOperationStatus(status, conn);
            }
        }

        /// <summary>
        /// Every status is written to the same default option key, so each new status replaces the
        /// previous one. A null status stores null and clears it.
        /// </summary>
        private static void SaveOperationStatus(StagingInfo status, DataLayer.IConnection connection)
        {
            DataLayer.UserOptionController.SaveDefaultOption("$Default$StagingManagerStatus",
                    status == null ? null : JsonObject.ObjectToJson(status), connection);
        }
        
        #endregion
    }
}
