/*
 * Writes the progress text and final status of one validation run row, matched by RecId, stamping
 * the current login and UTC time on each write.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.MetadataValidation
{
    public partial class Validator
    {
        private const string MetadataValidatorRunTable = "Frs_MetadataValidation_Run";

        public static void UpdateMetadataValidatorRunProgress(string batchLinkRecId, BatchModeEnum batchModeEnum, ISessionContext sessionContext, IConnection connection)
        {
            // Any failure here is swallowed, so a progress write never stops the validation
            // itself.
            try
            {
                var update = new Update(MetadataValidatorRunTable);
                update.SetValue("Progress", $"Validating {batchModeEnum.ToString()}");
                update.SetValue("LastModBy", sessionContext.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == batchLinkRecId);
                update.Connection = connection;
                update.Execute();
            }
            catch
            {
                // progress is informational only
            }
        }

        public static void UpdateMetadataValidatorRunStatus(string batchLinkRecId, ValidatorStateEnum status, ISessionContext sessionContext, IConnection connection)
        {
            // Unlike the progress update, failures here reach the caller. Every status other than
            // Completed is written with the progress text Validation Failed.
            var update = new Update(MetadataValidatorRunTable);
            update.SetValue("Status", status.ToString());
            update.SetValue("Progress", status == ValidatorStateEnum.Completed ? "Validation Completed." : "Validation Failed.");
            update.SetValue("LastModBy", sessionContext.LoginID());
            update.SetValue("LastModDateTime", DateTime.UtcNow);
            update.AddWhere(r => r.tf["RecId"] == batchLinkRecId);
            update.Connection = connection;
            update.Execute();
        }
    }
}
