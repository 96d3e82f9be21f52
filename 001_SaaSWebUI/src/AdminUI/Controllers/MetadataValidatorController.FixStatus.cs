/*
 * Reads and writes the validator's bookkeeping rows: the fix state and fix start time of a
 * validation run, the run's logged findings filtered by message type, and the last run date of a
 * named auto-fix. Each method opens its own connection from the session context and disposes it
 * before returning. The helpers therefore share no state beyond the three table names and can be
 * called in any order.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class MetadataValidatorController
    {
        private const string ValidatorRunTable = "Frs_MetadataValidation_Run";
        private const string ValidatorRunLogsTable = "Frs_MetadataValidation_Run_Logs";
        private const string ValidatorAutoFixTable = "Frs_MetadataValidation_AutoFix";

        /// <summary>
        /// Returns false for a null or empty batch id without querying. Otherwise it returns true
        /// unless the run row's FixStatus equals Fixed, ignoring case. A missing row yields a null
        /// status and therefore true.
        /// </summary>
        private static bool GetAutoFixStatus(string batchId, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(batchId))
            {
                return false;
            }
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable(ValidatorRunTable);
                query.AddFields("FixStatus");
                query.AddWhere(r => r.tf["RecId"] == batchId);
                // FirstOrDefault runs the query while the connection is still open; if several
                // rows share the RecId, only the first one is considered.
                var fixStatus = query.Select(r => r.tf["FixStatus"].FetchString()).FirstOrDefault();
                return !string.Equals(fixStatus, ValidatorFixStateEnum.Fixed.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void UpdateMetadataValidatorFixStatus(string batchId, ValidatorFixStateEnum fixState, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var now = DateTime.UtcNow;
                var update = new global::DataLayer.Update(ValidatorRunTable) { Connection = connection };
                update.SetValue("FixStatus", fixState.ToString());
                // Only the Running state stamps FixRunDateTime, so later states keep the time the
                // fix started. Both timestamps use the single UTC instant read above.
                if (fixState == ValidatorFixStateEnum.Running)
                {
                    update.SetValue("FixRunDateTime", now);
                }
                update.SetValue("LastModBy", sessionContext.LoginID());
                update.SetValue("LastModDateTime", now);
                update.AddWhere(r => r.tf["RecId"] == batchId);
                update.Execute();
            }
        }

        /// <summary>
        /// Returns every log row of the batch whose MessageTypeEnum equals messageType, with all
        /// columns read as strings, including the enum columns. ToArray materializes the rows
        /// before the connection is disposed; no match gives an empty array.
        /// </summary>
        private static ValidatorData[] GetMetadataRunLog(string batchId, string messageType, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable(ValidatorRunLogsTable);
                query.AddFields("BatchLink_RecId", "TableRef", "TableName", "TableIdValue", "JsonIdValue", "BatchModeEnum", "MetadataTypeEnum", "MetadataSubTypeEnum", "MessageTypeEnum", "Message");
                query.AddWhere(r => r.tf["BatchLink_RecId"] == batchId);
                query.AddWhere(r => r.tf["MessageTypeEnum"] == messageType);
                return query.Select(r => new ValidatorData
                {
                    BatchLinkRecId = r.tf["BatchLink_RecId"].FetchString(),
                    TableRef = r.tf["TableRef"].FetchString(),
                    TableName = r.tf["TableName"].FetchString(),
                    TableIdValue = r.tf["TableIdValue"].FetchString(),
                    JsonIdValue = r.tf["JsonIdValue"].FetchString(),
                    BatchMode = r.tf["BatchModeEnum"].FetchString(),
                    MetadataType = r.tf["MetadataTypeEnum"].FetchString(),
                    MetadataSubType = r.tf["MetadataSubTypeEnum"].FetchString(),
                    MessageType = r.tf["MessageTypeEnum"].FetchString(),
                    Message = r.tf["Message"].FetchString()
                }).ToArray();
            }
        }

        /// <summary>
        /// Stamps the current UTC time on the auto-fix row whose Name equals the message type; if
        /// no row matches, nothing changes.
        /// </summary>
        private static void UpdateAutoFixLastRunDate(string messageType, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var update = new global::DataLayer.Update(ValidatorAutoFixTable) { Connection = connection };
                update.SetValue("LastRunDate", DateTime.UtcNow);
                update.AddWhere(r => r.tf["Name"] == messageType);
                update.Execute();
            }
        }
    }
}
