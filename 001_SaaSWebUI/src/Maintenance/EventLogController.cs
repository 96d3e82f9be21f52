/*
 * Serves one page of rows from the frs_ops_exceptions table to the event log web service.
 * GetEventLogRecords first authenticates the caller for appId. It then counts all rows through the
 * DataLayer query API. Next it runs raw SQL that numbers rows with ROW_NUMBER under a checked sort
 * column and direction and returns the requested window. Results come back as EventLogData,
 * holding the total count and a list of EventLogRecord values.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using System.Data.Common;
using SaaS.WebUI.Management;
using SaaS.WebUI.Context;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Maintenance
{
    public class EventLogController
    {
        public static EventLogData GetEventLogRecords(string appId, int start, int limit, string sort, string dir, string filter)
        {
            // A null session means no role for appId, and the request stops before any connection
            // is opened.
            SessionInfo sessionInfo = ManagementInstance.AuthenticateAPI(appId, false);
            if (sessionInfo == null)
            {
                throw new Exception(S._S("Role is not assigned to Your session !"));
            }

            var context = ContextConverter.Convert(System.Web.HttpContext.Current);
            using (Connection connection = new Connection(new SessionContext(sessionInfo, context)))
            {
                EventLogData eventLogData = new EventLogData();
                Query query = new Query(null) { Connection = connection };
                // A single aggregate row is expected, so the loop just copies its Total into
                // totalCount; if no row comes back it stays 0.
                query.AddField("Total", (Record r) => SQLFunctions.Count(r));
                query.AddTable("Frs_ops_exceptions");
                foreach (Record record in query)
                {
                    eventLogData.totalCount = (int)record.tf["Total"].GetValue();
                }

                // Converts the caller's zero-based offset to the one-based RowNumber: start 0 with
                // limit 25 selects RowNumber 1 through 25, because the upper bound 1 + 25 = 26 is
                // exclusive.
                start++;
                // sort is inserted into the SQL text rather than bound as a parameter, so only
                // these eight column names, matched ignoring case, get through; anything else,
                // including null, falls back to EntryDateTime.
                if (!string.Equals(sort, "UserId", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "EntryDateTime", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "RequestType", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "ResourceName", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "MethodName", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "MessageText", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "ExceptionType", StringComparison.OrdinalIgnoreCase) && !string.Equals(sort, "StackTrace", StringComparison.OrdinalIgnoreCase))
                {
                    sort = "EntryDateTime";
                }

                // dir is likewise limited to ASC or DESC in any letter case, defaulting to ASC.
                if (!string.Equals(dir, "ASC", StringComparison.OrdinalIgnoreCase) && !string.Equals(dir, "DESC", StringComparison.OrdinalIgnoreCase))
                {
                    dir = "ASC";
                }

                using (DbCommand dbCommand = connection.CreateCommand())
                {
                    dbCommand.CommandText = string.Format("WITH QE AS (SELECT UserId, EntryDateTime, RequestType, ResourceName, MethodName, MessageText, ExceptionType, StackTrace, ROW_NUMBER() OVER (ORDER BY {0} {1}) AS RowNumber FROM frs_ops_exceptions) SELECT * FROM QE WHERE RowNumber >= @start AND RowNumber < (@start + @limit)", sort, dir);
                    DbParameter dbParameter = dbCommand.CreateParameter();
                    dbParameter.ParameterName = "@start";
                    dbParameter.Value = start;
                    dbParameter.DbType = System.Data.DbType.Int32;
                    dbCommand.Parameters.Add(dbParameter);
                    dbParameter = dbCommand.CreateParameter();
                    dbParameter.ParameterName = "@limit";
                    dbParameter.Value = limit;
                    dbParameter.DbType = System.Data.DbType.Int32;
                    dbCommand.Parameters.Add(dbParameter);
                    using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                    {
                        while (dbDataReader.Read())
                        {
                            EventLogRecord eventLogRecord = new EventLogRecord();
                            eventLogRecord.UserId = dbDataReader["UserId"].ToString();
                            // The value is turned to text with the current culture's default
                            // formatting, not a fixed format.
                            eventLogRecord.EntryDateTime = dbDataReader["EntryDateTime"].ToString();
                            // A value that does not parse leaves the field at 0; this includes a
                            // database null, which ToString turns into an empty string.
                            int.TryParse(dbDataReader["RequestType"].ToString(), out eventLogRecord.RequestType);
                            eventLogRecord.ResourceName = dbDataReader["ResourceName"].ToString();
                            eventLogRecord.MethodName = dbDataReader["MethodName"].ToString();
                            eventLogRecord.MessageText = dbDataReader["MessageText"].ToString();
                            eventLogRecord.ExceptionType = dbDataReader["ExceptionType"].ToString();
                            eventLogRecord.StackTrace = dbDataReader["StackTrace"].ToString();
                            eventLogData.data.Add(eventLogRecord);
                        }
                    }
                }

                return eventLogData;
            }
        }
    }

    /// <summary>
    /// Each row is carried in public fields, whose names become the member names in the service
    /// response.
    /// </summary>
    public class EventLogRecord
    {
        public string UserId;
        public string EntryDateTime;
        public int RequestType;
        public string ResourceName;
        public string MethodName;
        public string MessageText;
        public string ExceptionType;
        public string StackTrace;
    }

    public class EventLogData
    {
        /// <summary>
        /// Counts every row in the table regardless of page size, while data holds only the current
        /// page.
        /// </summary>
        public int totalCount;
        public List<EventLogRecord> data = new List<EventLogRecord>();
    }
}
