/*
 * Creates, updates and deletes report records in the Bradalin_BV_Report table. SaveReport works on
 * the caller's connection and catches every exception, so a failure reaches the caller only
 * through the errors object. DeleteConfiguration opens and disposes its own connection. It removes
 * the result and parameter records linked to the report before it removes the report itself.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public partial class BVDController
    {
        private const string ReportTable = "Bradalin_BV_Report";

        public static string SaveReport(string reportId, string reportName, string reportSettings, ISessionContext sessionContext, IConnection connection, SaveResponseErrors errors)
        {
            try
            {
                // A null or empty id means a new record. The caller must keep the returned id,
                // because later saves of the same report need it to take the update branch.
                if (string.IsNullOrEmpty(reportId))
                {
                    reportId = DataLayer.ODB.NewGuid(sessionContext.ApplicationID());
                    ObjectInsert insert = new ObjectInsert(sessionContext) { Connection = connection };
                    insert.AddTable(MakeTableRef(ReportTable));
                    insert.SetValue("RecId", reportId);
                    insert.SetValue("CreatedBy", sessionContext.LoginID());
                    insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                    insert.SetValue("LastModBy", sessionContext.LoginID());
                    insert.SetValue("LastModDateTime", DateTime.UtcNow);
                    insert.SetValue("Name", reportName);
                    insert.SetValue("Settings", reportSettings);
                    insert.Execute();
                }
                else
                {
                    // The update leaves CreatedBy and CreatedDateTime as they were and changes
                    // only the name, the settings and the last-modified stamps.
                    ObjectUpdate update = new ObjectUpdate(sessionContext) { Connection = connection };
                    update.AddTable(MakeTableRef(ReportTable));
                    update.SetValue("LastModBy", sessionContext.LoginID());
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    update.SetValue("Name", reportName);
                    update.SetValue("Settings", reportSettings);
                    update.SetId(reportId);
                    update.Execute();
                }

                return reportId;
            }
            catch (Exception e)
            {
                // The id is returned as it stood when the exception was thrown, so on a failed
                // insert it is the newly generated id.
                errors.AddError(e.Message);
                return reportId;
            }
        }

        public static bool DeleteConfiguration(string reportId, ISessionContext sessionContext)
        {
            // An empty id deletes nothing and returns false. Otherwise the result is true whenever
            // no exception is thrown, and exceptions are not caught here.
            if (string.IsNullOrEmpty(reportId))
            {
                return false;
            }

            using (IConnection connection = new Connection(sessionContext))
            {
                // Linked result and parameter rows go first, then the report row in the same
                // connection.
                DeleteLinkedRecords("Bradalin_BV_Result", "ReportLink_RecID", reportId, sessionContext, connection);
                DeleteLinkedRecords("Bradalin_BV_Parameter", "ParentLink_RecID", reportId, sessionContext, connection);

                ObjectDelete delete = new ObjectDelete(sessionContext) { Connection = connection };
                delete.AddTable(MakeTableRef(ReportTable));
                delete.SetId(reportId);
                delete.Execute();
            }

            return true;
        }

        /// <summary>
        /// Deletes every row of the given table whose link field holds the report id, on the
        /// caller's connection.
        /// </summary>
        private static void DeleteLinkedRecords(string table, string linkField, string reportId, ISessionContext sessionContext, IConnection connection)
        {
            ObjectDelete delete = new ObjectDelete(sessionContext) { Connection = connection };
            ObjectTable objectTable = delete.AddTable(MakeTableRef(table));
            delete.AddWhere(r => r.of[objectTable, linkField] == reportId);
            delete.Execute();
        }
    }
}
