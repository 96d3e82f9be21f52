/*
 * Inserts the table-settings row for one table and, when change logging applies, records the new
 * row in the change log under a transaction id set in the session. When the settings object is
 * null, nothing is written.
 */
using System;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using ProactiveServicesAccelerator.Scripts;
using SaaS.WebUI.MetadataServices;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.src
{
    public static partial class TableSettingsController
    {
        public static void CreateTableSettings(TableMetaDataSettings tableSettings, string tableRef, ISessionContextEx ctx)
        {
            if (tableSettings != null)
            {
                int minimumRefreshIntervalMinutes = DataLayer.Scripts.ScriptUtility.GetMinimumRefreshInterval();

                using (Connection connection = new Connection(ctx))
                {
                    var command = new Insert("Bradalin_def_table_settings");
                    command.Connection = connection;

                    command.SetValue("TableRef", tableRef);

                    // Each interval is raised to the minimum refresh interval if lower and stays
                    // null when unset; with a minimum of 15, a value of 5 is stored as 15 and 30
                    // stays 30.
                    command.SetValue("SynchronizedDataTimeToLive", tableSettings.SynchronizedDataTimeToLive.HasValue ? Math.Max(minimumRefreshIntervalMinutes, tableSettings.SynchronizedDataTimeToLive.Value) : (int?)null);
                    command.SetValue("SynchronizedDataRefreshInterval", tableSettings.SynchronizedDataRefreshInterval.HasValue ? Math.Max(minimumRefreshIntervalMinutes, tableSettings.SynchronizedDataRefreshInterval.Value) : (int?)null);
                    command.SetValue("LastSynchronizedDataResetDateTime", tableSettings.LastSynchronizedDataResetDateTime.HasValue ? tableSettings.LastSynchronizedDataResetDateTime : null);
                    
                    // LastModified and ModifiedBy come from the current UTC time and the session
                    // login, not from tableSettings.
                    command.SetValue("LastModified", DateTime.UtcNow);
                    command.SetValue("ModifiedBy", ctx.LoginID());
                    command.Execute();

                    // The log check runs after Execute since only a new state exists;
                    // SetTxIdInSessionContext is called before LogChangeLog.
                    var logstate = ChangeLogHelper.IsChangeLogRequired(ctx, "insert", tableRef, "Bradalin_def_table_settings#", false);
                    if (logstate.ToLog)
                    {
                        logstate.NewXml = new DataAccess().Get(connection, logstate.Bo, logstate.ObjectId);
                        ChangeLogger.SetTxIdInSessionContext(ctx);
                        ChangeLogger.LogChangeLog(ctx, connection, logstate);
                    }
                }
            }
        }
    }
}
