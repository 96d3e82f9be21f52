/*
 * Provides script-callable web methods that validate metadata and keep a history of the results.
 * The synchronous methods check the session and admin rights, run ValidationController over a
 * StandardizedMetadataCache built from the session's metadata provider, and return the result as
 * XML. RunValidation runs the full validation on a thread-pool thread. It records a JSON status as
 * a default user option before starting and clears it when done, and it stores each report as a
 * row that GetValidationHistoryRecentItems later reads back. ValidatePackagePredicate checks a
 * script and returns its verdict and error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Xml;
using System.Web.Script.Serialization;
using System.ServiceModel.Configuration;
using System.Threading;
using DataLayer;
using ExpressionParser;
using BRADALIN.Global.SolutionCreation;
using JsonReadWrite;
using Microsoft.AspNetCore.Http;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using ScriptBuilder;
using ServiceManager.Logging;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.MetadataServices
{
    [WebService]
    [System.Web.Script.Services.ScriptService]
    public class Validation : AppWebService
    {
	    #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Validation"/> class.
        /// </summary>
        public Validation()
        {
        }

        /// <summary>
        /// Hands the supplied HttpContext to AppWebService so the service can be built outside the
        /// classic pipeline.
        /// </summary>
        public Validation(HttpContext httpContext) : base(httpContext)
        {
        }
        #endregion

	    #region Web Methods

	    [WebMethod]
        public XmlDocument ValidateAll(string filters)
        {
            // The session and admin checks run before any metadata provider is built or validation
            // work starts.
            SessionAssert(500);
            AdminRightsAssert();

            return ValidationController.ValidateAll(filters,
                                            new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(SessionContext)),
                                            MetadataProviderFactory.GetMetdataValidator()).GetXmlDocument();
        }

        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// This Web Method intends to provide a simple access for meta-data validation. 
        /// </summary>
        [WebMethod]
        public void RunValidation()
        {
            SessionAssert(500);
            AdminRightsAssert();
            _ = System.Web.HttpContext.Current.Request.UserHostAddress;
            // The running status is saved before the work is queued, so a caller polling the
            // status sees it at once; the worker clears it by saving a null message.
            SaveOperationStatus("Validation running since " + DateTime.UtcNow + " (UTC)...", SessionContext);
            // Spawn new thread to validate metadata and produce a report
            ThreadPool.QueueUserWorkItem(stateInfo =>
            {
                // The worker uses the context passed as the QueueUserWorkItem state rather than
                // the instance property, because it runs after the request has returned.
                ISessionContext context = (ISessionContext)stateInfo;
                try
                {
                    // Unlike ValidateAll, the filter string here is fixed rather than supplied by
                    // the caller.
                    XmlDocument report = ValidationController.ValidateAll("!AuditedFieldsAndRelationships",
                        new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(context)),
                        MetadataProviderFactory.GetMetdataValidator()).GetXmlDocument();
                    SaveValidationReport(report, context, true);
                    SaveOperationStatus(null, context);
                }
                catch (Exception exception)
                {
                    _logger.LogFatal(null, SubSystemID.MetaData_Validation, LoggingContext.FromSessionContext(context), exception);
                    // On failure, a minimal ValidationResults document holding one ValidationError
                    // with the exception message is stored, so the history still gets a row.
                    var errorReport = new XmlDocument();
                    var e = errorReport.CreateElement("ValidationError");
                    e.InnerText = exception.Message;
                    var root = errorReport.CreateElement("ValidationResults");
                    root.AppendChild(e);
                    errorReport.AppendChild(root);
                    SaveValidationReport(errorReport, context, false);
                    // The status is cleared on both paths, so a failed run does not leave the
                    // service reported as running.
                    SaveOperationStatus(null, context);
                }
            }, SessionContext);

        }

        /// <summary>
        /// Serializes the report to a string and inserts one history row with a new RecId, the UTC
        /// time, the error count, a success flag and the full XML.
        /// </summary>
        private static void SaveValidationReport(XmlDocument report, ISessionContext sessionContext, bool success)
        {
            string numErrors = "0";
            try
            {
                // A report without Summary/TotalErrors throws here and keeps "0". The error report
                // built in RunValidation is one such case, so its row shows zero errors.
                numErrors = report.GetXDocument().Element("ValidationResults").Element("Summary").Element("TotalErrors").Value;
            }
            catch { }
            var output = new StringBuilder();
            using (var w = new XmlTextWriter(new System.IO.StringWriter(output)))
            {
                report.WriteTo(w);
            }

            using (var conn = new Connection(sessionContext))
            {
                Insert insert_report = new Insert("Bradalin_ops_validation_results");
                insert_report.Connection = conn;

                insert_report.SetValue("RecId", ODB.NewGuid(sessionContext.ApplicationID()));
                insert_report.SetValue("ValidationDate", DateTime.UtcNow);
                insert_report.SetValue("NumErrors", numErrors);
                // NumWarnings stores the success flag, 1 for a completed validation and 0 for an
                // error report, and GetValidationHistoryRecentItems reads it back that way.
                insert_report.SetValue("NumWarnings", success ? 1 : 0);
                insert_report.SetValue("Results", output.ToString());
                insert_report.Execute();
            }
        }

        /// <summary>
        /// Serialized to JSON by SaveOperationStatus as the stored status value.
        /// </summary>
        private class ValidationStatus
        {
            public DateTime Date;
            public string Message;
        }

        [WebMethod]
        public XmlDocument Validate(MetadataType type, string id, string filters)
        {
            SessionAssert(500);
            AdminRightsAssert();

            return ValidationController.Validate(type, id, filters,
                                            new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(SessionContext)),
                                            MetadataProviderFactory.GetMetdataValidator()).GetXmlDocument();
        }

        [WebMethod]
        public XmlDocument ValidateByTableRef(string tableRef, string filters)
        {
            SessionAssert(500);
            AdminRightsAssert();

            return ValidationController.ValidateByTableRef(tableRef, filters,
                                            new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(SessionContext)),
                                            MetadataProviderFactory.GetMetdataValidator()).GetXmlDocument();
        }

        [WebMethod]
        public object GetValidationHistoryRecentItems()
        {
            using (var conn = new Connection(this.SessionContext))
            {
                var q = new Query(null) { Connection = conn };

                q.AddTables("Bradalin_ops_validation_results");
                q.AddFields("RecId", "ValidationDate", "NumErrors", "NumWarnings");
                // Sorting newest first and taking the top 20 gives the most recent runs.
                q.AddOrderBy(r => r.tf["ValidationDate"], MetaDataDefinition.OrderByDirection.Descending);
                q.Top = 20;
                var retVal = new List<object>();
                foreach (Record rec in q)
                {
                    var warnings = rec.tf["NumWarnings"].FetchInt();
                    var errors = rec.tf["NumErrors"].FetchInt();
                    // A row with NumWarnings 0 is "Validation Failed" whatever its error count.
                    // With NumWarnings 1, errors 3 gives "Problems Found" and errors 0 gives "OK".
                    var status = warnings == 0 ? "Validation Failed" : errors > 0 ? "Problems Found" : "OK";
                    retVal.Add(new
                     {
                         id = rec.tf["RecId"].FetchString(),
                         date = rec.tf["ValidationDate"].FetchDateTime(),
                         errors,
                         status,
                     });
                }

                return retVal;
            }
        }

        /// <summary>
        /// Reads forward from the reader's current position and collects the Path attribute of each
        /// UnreferencedDefinition element. It stops at the closing UnreferencedDefintions tag, or
        /// at the end of input.
        /// </summary>
        private List<string> ReadUnreferencedDefintions(XmlReader reader)
        {
            var retVal = new List<string>();
            while (reader.Read())
            {
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "UnreferencedDefintions"))
                {
                    return retVal;
                }
                else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "UnreferencedDefinition"))
                {
                    retVal.Add(reader.GetAttribute("Path"));
                    continue;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds one message per Reference_Error until Errors_By_Target closes, naming the error's
        /// Target text and its first Source. The other sources are only counted, so three sources
        /// give "Referenced from: 'a' and 2 other places".
        /// </summary>
        private List<string> ReadErrors(XmlReader reader)
        {
            var retVal = new List<string>();
            while (reader.Read())
            {
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "Errors_By_Target"))
                {
                    return retVal;
                }
                else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "Reference_Error") &&
                    reader.ReadToDescendant("Target") && reader.Read() && (reader.NodeType == XmlNodeType.Text))
                {
                    string target = reader.Value;
                    string oneReference = null;
                    int count = 0;
                    while (reader.Read())
                    {
                        if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "Reference_Error"))
                        {
                            break;
                        }
                        else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "Source")
                            && reader.Read() && (reader.NodeType == XmlNodeType.Text))
                        {
                            // Only the first Source is kept for the message, but every Source adds
                            // to the count.
                            if (oneReference == null)
                            {
                                oneReference = reader.Value;
                            }
                            count++;
                        }
                    }

                    retVal.Add(string.Format("Invalid target: '{0}' Referenced from: '{1}'{2}",
                        target, oneReference, count > 1 ? string.Format(" and {0} other places", count - 1) : ""));
                }

            }

            return retVal;
        }

        /// <summary>
        /// Opens a connection from the session context only for this save, and disposes it
        /// afterwards.
        /// </summary>
        private static void SaveOperationStatus(string status, ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                SaveOperationStatus(status, conn);
            }
        }

        private static void SaveOperationStatus(string status, IConnection connection)
        {
            // The message is wrapped with the current UTC time as JSON, so a cleared status still
            // records when it was cleared.
            status = JsonObject.ObjectToJson(new ValidationStatus
            {
                Date = DateTime.UtcNow,
                Message = status
            }
            );
            // Every status update overwrites the same "$Default$ValidationStatus" default option,
            // so only the latest status is kept.
            UserOptionController.SaveDefaultOption("$Default$ValidationStatus", status, connection);
        }

        /// <summary>
        /// Result shape for ValidatePackagePredicate: a verdict flag plus the error text.
        /// </summary>
        public class ScriptError
        {
            public bool IsOK;
            public string Errors;
        }
        [WebMethod]
        public ScriptError ValidatePackagePredicate(string script)
        {
            // CheckScript returns a pair whose Key is the verdict and whose Value is the error
            // text, and these are copied into ScriptError.
            var validateResult = AspectUtilty.CheckScript(SessionContext, script);
            return new ScriptError { IsOK = validateResult.Key, Errors = validateResult.Value };
        }
	    #endregion
    }
}
