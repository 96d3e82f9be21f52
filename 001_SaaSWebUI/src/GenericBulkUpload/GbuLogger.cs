/*
 * Collects the log of one bulk-upload pipeline run, counts created, updated, read, deleted and
 * failed objects, and at the end writes one history row plus a CSV of failed objects when there
 * are any. Every message passes through Log(string), which appends it to the in-memory Details
 * text and also forwards it to the shared service log. The exception overloads also raise the
 * error count and keep the failed object. Callers are expected to call OnStartPipeline first, pair
 * OnStartObjectUpload with OnEndObjectUpload for each object, and finish with OnEndPipeline, which
 * writes the statistics and saves everything to the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using DataLayer;
using SaaS.Core;
using SaaS.Core.BulkUpload;
using SaaS.Shared;
using SaaS.Shared.DatabaseAbstraction;
using SaaS.Shared.SystemExtensions;
using SaaS.Shared.Server;
using SaaS.Shared.Services;
using System.IO;
using SaaS.WebUI.Handlers;
using GBU;
using DataLayer.Sql;

namespace SaaS.WebUI.GenericBulkUpload
{
    public sealed class GbuLogger : ILogger
    {
        private string PipelineName { get; set; }

        private DataLayer.ISessionContext SessionContext { get; set; }

        /// <summary>
        /// Holds every logged line for the run; Save stores its whole text in the Details column of
        /// the history row.
        /// </summary>
        private StringBuilder Details { get; set; }

        private UploadStatistics UploadStatistics { get; set; }

        private DateTime PipelineStarted { get; set; }

        private DateTime ObjectUploadStart { get; set; }

        /// <summary>
        /// Keyed by the exception instance, so each failed object needs its own exception;
        /// Dictionary.Add throws ArgumentException if the same instance is logged twice. Its
        /// entries become the rows of errors.csv.
        /// </summary>
        private Dictionary<Exception, RawObject> UnuploadedObjects { get; set; }

        private string HostName { get; set; }

        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        private ServiceManager.Logging.LoggingContext LogContext { get; set; }

        public GbuLogger(DataLayer.ISessionContext sessionContext, string pipelineName, string hostName)
        {
            PipelineName = pipelineName;
            this.SessionContext = sessionContext;
            UploadStatistics = new UploadStatistics();
            Details = new StringBuilder();
            UnuploadedObjects = new Dictionary<Exception, RawObject>();
            HostName = hostName;
            var httpContext = Context.ContextConverter.Convert(System.Web.HttpContext.Current);
            // Uses the session's logging context when the session has a non-empty application id;
            // otherwise it falls back to the current HTTP request, so a null session still gets a
            // context.
            LogContext = (sessionContext != null && !String.IsNullOrEmpty(sessionContext.ApplicationID())) ? ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext) : ServiceManager.Logging.LoggingContext.FromHttpContext(httpContext);
        }

        /// <summary>
        /// Only creates, updates and errors are written; read and delete counts are kept but not
        /// reported. OnEndPipeline calls this before Save, so the summary ends up in Details and in
        /// the stored history text.
        /// </summary>
        public void WriteStatistics()
        {
            StringBuilder statistics = new StringBuilder();
            statistics.AppendLine("Upload statistics");
            statistics.AppendFormat("Created: {0}{1}", UploadStatistics.Creates, Environment.NewLine);
            statistics.AppendFormat("Updated: {0}{1}", UploadStatistics.Updates, Environment.NewLine);
            statistics.AppendFormat("Errors:  {0}{1}", UploadStatistics.Errors, Environment.NewLine);
            Log(statistics.ToString());
        }

        /// <summary>
        /// Log CRUD operation with current date
        /// </summary>
        /// <param name="crudType">CRUD operation (for example "Create") that describes log message</param>
        /// <param name="message">Log message</param>
        public void LogCRUD(LogCrudType crudType, string message)
        {
            // Each known operation logs the message and increments its own counter; any other
            // value reaches default and is neither logged nor counted.
            switch (crudType)
            {
                case LogCrudType.Read:
                    Log(message);
                    UploadStatistics.Reads++;
                    break;

                case LogCrudType.Create:
                    Log(message);
                    UploadStatistics.Creates++;
                    break;

                case LogCrudType.Update:
                    Log(message);
                    UploadStatistics.Updates++;
                    break;

                case LogCrudType.Delete:
                    Log(message);
                    UploadStatistics.Deletes++;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="ex"> The error that occurred.</param>
        public void Log(Exception ex)
        {
            // Goes through Log(string) first so the message also appears in Details, then sends
            // the full exception to the error log and counts one error.
            Log(string.Format("Exception occured: {0}", ex.Message));
            _logger.LogError(SaaS.Core.HeatSubSystem.GenericBulkUpload, LogContext, ex);
            UploadStatistics.Errors++;
        }

        /// <summary>
        /// Write the log to the file
        /// </summary>
        public void Log(string message)
        {
            Details.AppendFormat("{0}{1}", message, Environment.NewLine);
            // The message is wrapped in a new Exception only to carry its text to LogInfo under a
            // fixed error code.
            _logger.LogInfo(HEAT.HeatSubSystem.Core, LogContext, new Exception(message), HEAT.HeatErrorCode.Error0135.ToString());
        }

        /// <summary>
        /// Log object that failed to upload
        /// </summary>
        /// <param name="ex">Exception that prevented upload</param>
        /// <param name="obj">Object that failed to upload</param>
        public void Log(Exception ex, RawObject obj)
        {
            // The error is logged and counted before the object is stored, so every stored failure
            // is also counted in Errors.
            Log(ex);
            UnuploadedObjects.Add(ex, obj);
        }

        public void Log(string errorMessage, RawObject obj)
        {
            // A plain message becomes a new Exception, which gives it a distinct dictionary key.
            Log(new Exception(errorMessage), obj);
        }

        public void OnStartPipeline()
        {
            // Must run before OnEndPipeline; otherwise PipelineStarted still holds the default
            // DateTime and the elapsed time is measured from year one.
            PipelineStarted = DateTime.Now;
        }

        public void OnEndPipeline()
        {
            // Order matters: the elapsed-time line and the statistics must be appended to Details
            // before Save reads it.
            Log(string.Format("Upload operation has been finished. Elapsed time: {0}", (DateTime.Now - PipelineStarted)));
            WriteStatistics();
            Save();
        }

        public void OnStartObjectUpload()
        {
            // OnEndObjectUpload measures elapsed time from this value, so the two calls must be
            // paired.
            ObjectUploadStart = DateTime.Now;
        }

        public void OnEndObjectUpload(LogCrudType logCrudType, string targetObjectName, Dictionary<string, UniqueKeyContainer> uniqueKey)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Object \"{0}\" ", targetObjectName);
            // Example: target "Incident" with one key whose FieldName is "Code" and Value is "42"
            // gives Object "Incident"  with key  "Code": "42"  has been uploaded. Elapsed time:
            // ..., and a null or empty key map leaves out the key part.
            if (uniqueKey != null && uniqueKey.Count > 0)
            {
                sb.Append(" with key ");
                foreach (var kv in uniqueKey)
                {
                    sb.AppendFormat(" \"{0}\": \"{1}\" ", kv.Value.FieldName, kv.Value.Value);
                }
            }
            sb.AppendFormat(" has been uploaded. Elapsed time: {0},", (DateTime.Now - ObjectUploadStart));
            LogCRUD(logCrudType, sb.ToString());
        }

        /// <summary>
        /// Saves upload history to DB
        /// </summary>
        private void Save()
        {
            // Needs a non-null SessionContext for the connection, the new id and the login fields.
            using (var connection = new Connection(SessionContext))
            {
                // This id links the history row to the errors attachment created below.
                var recId = ODB.NewGuid(SessionContext.ApplicationID());
                using (var insert = new Insert("Frs_ops_gbu_pipeline_history"))
                {
                    insert.Connection = connection;
                    insert.SetValue("RecId", recId);
                    insert.SetValue("PipelineName", PipelineName);
                    insert.SetValue("Success", UploadStatistics.Success);
                    insert.SetValue("Errors", UploadStatistics.Errors);
                    insert.SetValue("EventDate", DateTime.UtcNow);
                    insert.SetValue("Details", Details.ToString());
                    insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                    insert.SetValue("CreatedBy", SessionContext.LoginID());
                    insert.SetValue("LastModBy", SessionContext.LoginID());
                    insert.SetValue("LastModDateTime", DateTime.UtcNow);
                    // Any result other than exactly one inserted row throws, and the attachment
                    // step is then skipped.
                    if (insert.Execute() != 1)
                    { 
                        throw new ApplicationException("History entry was not created");
                    }
                }

                if (UnuploadedObjects.Count > 0)
                {
                    CreateErrorsAttachment(recId);
                }
            }
        }

        /// <summary>
        /// Quotes a value only when it contains a comma, quote or line break, and doubles any inner
        /// quotes: say "hi", ok becomes "say ""hi"", ok". A null value becomes an empty field.
        /// </summary>
        private static string CsvEscape(object value)
        {
            string s = value == null ? string.Empty : value.ToString();
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }

        private void CreateErrorsAttachment(string recId)
        {
            using (StringWriter sw = new StringWriter())
            {
                // The header is written once, from the field keys of the first failed object,
                // after a leading exception column; each object then starts a new line with its
                // escaped message followed by its field values.
                bool headerWasWriten = false;
                foreach (var obj in UnuploadedObjects)
                {
                    if (!headerWasWriten)
                    {
                        sw.Write("exception"); sw.Write(",");
                        foreach (var key in obj.Value.Fields.Keys)
                        {
                            sw.Write(key); sw.Write(",");
                        }
                        headerWasWriten = true;
                    }
                    sw.Write(Environment.NewLine);
                    sw.Write(CsvEscape(obj.Key.Message)); sw.Write(",");
                    foreach (var value in obj.Value.Fields.Values)
                    {
                        sw.Write(CsvEscape(value)); sw.Write(",");
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    // The CSV text is encoded as UTF-8 and copied into a stream, which
                    // AttachmentInsert stores as errors.csv on the history record recId.
                    var attachmentContent = UTF8Encoding.UTF8.GetBytes(sw.ToString());
                    ms.Write(attachmentContent, 0, attachmentContent.Length);
                    AttachmentInsert attachmentInsert = new AttachmentInsert(ms, "errors.csv", HostName, recId, "Frs_ops_gbu_pipeline_history#", "PipelineHistoryContainsAttachment", this.SessionContext);
                    attachmentInsert.Execute();
                }
            }
        }
    }
}
