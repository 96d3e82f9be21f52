/*
 * Updates, deletes or marks as stale a table's row in the table settings table, keyed by TableRef.
 * A change log entry is written around update and delete when the change log requires one. Update
 * and mark-stale call CreateTableSettings when no row matched, so they act as upserts. For
 * logging, the old XML is read before the write and the new XML after it, on the same connection.
 */
using System;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.MetadataServices;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.src
{
    public static partial class TableSettingsController
    {
        private const string TableSettingsTable = "Bradalin_def_table_settings";

        public static void UpdateTableSettings(TableMetaDataSettings tableSettings, string tableRef, ISessionContextEx ctx)
        {
            if (tableSettings == null)
            {
                return;
            }

            // This minimum is the floor for both synchronization intervals set below.
            int minimumRefreshIntervalMinutes = DataLayer.Scripts.ScriptUtility.GetMinimumRefreshInterval();

            using (Connection connection = new Connection(ctx))
            {
                // Whether to log is decided before the write, so the old state can still be read.
                var logstate = ChangeLogHelper.IsChangeLogRequired(ctx, "update", tableRef, TableSettingsTable + "#", false);
                if (logstate.ToLog)
                {
                    logstate.OldXml = new DataAccess().Get(connection, logstate.Bo, logstate.ObjectId);
                }

                var command = new Update(TableSettingsTable) { Connection = connection };
                // Each interval is raised to at least the minimum, and null stays null. With a
                // minimum of 15, a request of 5 becomes 15 and a request of 30 stays 30.
                command.SetValue("SynchronizedDataTimeToLive", tableSettings.SynchronizedDataTimeToLive.HasValue ? Math.Max(minimumRefreshIntervalMinutes, tableSettings.SynchronizedDataTimeToLive.Value) : (int?)null);
                command.SetValue("SynchronizedDataRefreshInterval", tableSettings.SynchronizedDataRefreshInterval.HasValue ? Math.Max(minimumRefreshIntervalMinutes, tableSettings.SynchronizedDataRefreshInterval.Value) : (int?)null);
                // The reset time is stored exactly as given, including null.
                command.SetValue("LastSynchronizedDataResetDateTime", tableSettings.LastSynchronizedDataResetDateTime);
                command.SetValue("LastModified", DateTime.UtcNow);
                command.SetValue("ModifiedBy", ctx.LoginID());
                // Every write in this file targets the single row whose TableRef equals tableRef.
                command.AddWhere(r => r.tf["TableRef"] == (DataValue)tableRef);

                // When no row matched, the settings are created instead, and the change log below
                // is not written on this path.
                if (command.Execute() == 0)
                {
                    CreateTableSettings(tableSettings, tableRef, ctx);
                    return;
                }

                if (logstate.ToLog)
                {
                    // The new state is read after the update on the same connection, then logged
                    // along with the old state.
                    logstate.NewXml = new DataAccess().Get(connection, logstate.Bo, logstate.ObjectId);
                    // The transaction id is placed in the session before the entry is logged.
                    ChangeLogger.SetTxIdInSessionContext(ctx);
                    ChangeLogger.LogChangeLog(ctx, connection, logstate);
                }
            }
        }

        /// <summary>
        /// Deletes the table's settings row. When no row exists, the delete affects nothing and no
        /// error is raised.
        /// </summary>
        public static void DeleteTableSettings(string tableRef, ISessionContextEx ctx)
        {
            using (Connection connection = new Connection(ctx))
            {
                var logstate = ChangeLogHelper.IsChangeLogRequired(ctx, "delete", tableRef, TableSettingsTable + "#", false);
                if (logstate.ToLog)
                {
                    logstate.OldXml = new DataAccess().Get(connection, logstate.Bo, logstate.ObjectId);
                }

                var command = new Delete(TableSettingsTable) { Connection = connection };
                command.AddWhere(r => r.tf["TableRef"] == (DataValue)tableRef);
                // The affected-row count is not checked, so the change log step runs whether or
                // not a row was removed.
                command.Execute();

                if (logstate.ToLog)
                {
                    ChangeLogger.SetTxIdInSessionContext(ctx);
                    ChangeLogger.LogChangeLog(ctx, connection, logstate);
                }
            }
        }

        /// <summary>
        /// Stamps the reset time with the current UTC time so synchronized data counts as stale. No
        /// change log entry is written here.
        /// </summary>
        public static void MarkAllSynchronizedDataAsStale(string tableRef, ISessionContextEx ctx)
        {
            using (Connection connection = new Connection(ctx))
            {
                var command = new Update(TableSettingsTable) { Connection = connection };
                command.SetValue("LastSynchronizedDataResetDateTime", DateTime.UtcNow);
                command.SetValue("LastModified", DateTime.UtcNow);
                command.SetValue("ModifiedBy", ctx.LoginID());
                command.AddWhere(r => r.tf["TableRef"] == (DataValue)tableRef);
                if (command.Execute() == 0)
                {
                    // With no row yet, a settings row is created holding only TableRef and the
                    // reset time.
                    CreateTableSettings(new TableMetaDataSettings { TableRef = tableRef, LastSynchronizedDataResetDateTime = DateTime.UtcNow }, tableRef, ctx);
                }
            }
        }
    }
}
