/*
 * Serves report exports as an asynchronous ASP.NET handler: BeginProcessRequest picks a file name
 * and an export operation from the request, sets download headers for operations other than EXCEL
 * and CrossDef, and starts the report writer on a task that ToApm adapts to the APM pattern. The
 * task logs and rethrows any export failure, and EndProcessRequest rethrows the inner exception of
 * a faulted task to ASP.NET. The OutputType parameter drives both the file extension and the
 * format handed to the report writer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using DataLayer;
using HEAT.ServiceHelpers;
using ServiceManager.Logging;
using SaaS.Shared.Extensions;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers
{
    public class ExportToExcelHandler : IHttpAsyncHandler, IHttpHandler, IRequiresSessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback asyncCallback, object asyncState)
        {
            var filename = GetFileName(httpContext, true);
            var type = ExportToExcel.GetExportType(httpContext.Request.Params["def"]);

            // Any non-empty ConnectionId overrides the operation derived from def with CrossDef.
            if (!string.IsNullOrEmpty(httpContext.Request.Params["ConnectionId"]))
                type = ExportToExcel.Operation.CrossDef;

            switch (type)
            {
                case ExportToExcel.Operation.EXCEL:
                case ExportToExcel.Operation.CrossDef:
                    break;
                default:
                    httpContext.Response.ContentType = "application/octet-stream";
                    httpContext.Response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", filename));
                    break;
            }

            var context = ContextConverter.Convert(httpContext);
            return ExportAsync(httpContext, new SessionContext(context), filename).ToApm(asyncCallback, asyncState);
        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            if (asyncResult is Task task && task.IsFaulted && task.Exception != null && task.Exception.InnerException != null)
            {
                throw task.Exception.InnerException;
            }
        }

        /// <summary>
        /// Only the asynchronous Begin/End pair is supported; synchronous calls are rejected.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Reuse across requests works because the handler keeps no instance state and every helper
        /// is static.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        private static ExportType GetExportType(HttpContext httpContext)
        {
            var exportType = ExportType.XLS;
            var data = httpContext.Request.Params.Get("OutputType");

            // A numeric OutputType is cast straight to ExportType, for example "2" becomes
            // (ExportType)2; any other text is parsed as a member name.
            if (int.TryParse(data, out int i))
                exportType = (ExportType)i;
            else
                Enum.TryParse(data, out exportType);
            return exportType;
        }

        private static Task ExportAsync(HttpContext httpContext, ISessionContext sessionContext, string fileName = "")
        {
            Task task = Task.Factory.StartNew(() =>
            {
                try
                {
                    ExportToExcel.WriteReport(httpContext, sessionContext, fileName, GetExportType(httpContext));
                }
                catch (Exception ex)
                {
                    var logger = new LogAccess();
                    var context = LoggingContext.FromSessionContext(sessionContext);
                    logger.LogError(SubSystemID.EXPORT_TO_EXCEL, context, ex, ex.Message, null);
                    // Rethrowing faults the task, which is what lets EndProcessRequest surface the
                    // failure after it has been logged.
                    throw;
                }
            });

            return task;
        }

        private static string GetFileName(HttpContext httpContext, bool IncludeTimestamp = false)
        {
            string extension = string.Empty;

            switch (GetExportType(httpContext))
            {
                case ExportType.CSV:
                    extension = "csv";
                    break;
                case ExportType.XLS:
                    extension = "xls";
                    break;
                case ExportType.XLSX:
                    extension = "xlsx";
                    break;
                case ExportType.XML:
                    extension = "xml";
                    break;
                // Any other type leaves the extension empty, so the name ends in a bare dot.
                default:
                    break;
            }

            var qn = httpContext.Request.Params.Get("qn");

            // Without a qn parameter the name is the fixed "data." plus the extension.
            if (qn == null)
            {
                return string.Format("data.{0}", extension);
            }

            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            string filename = string.Empty;

            // Characters invalid in file names become underscores, e.g. qn "Open/Calls" with XLSX
            // gives "Open_Calls.xlsx" without a timestamp; the timestamp is local time in
            // yyyy_dd_M_HH_mm_ss order, day before an unpadded month, placed directly before the
            // dot.
            if (IncludeTimestamp)
                filename = new string(qn.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()) + DateTime.Now.ToString("yyyy_dd_M_HH_mm_ss") + "." + extension;
            else
                filename = new string(qn.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()) + "." + extension;

            return httpContext.Server.UrlDecode(filename);
        }
    }
}
