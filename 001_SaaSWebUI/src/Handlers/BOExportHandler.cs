/*
 * Streams an XML dump of one business-object table as the download DataDump.xml through the shared
 * async handler pattern. BeginProcessRequest sets the download headers and wraps a per-request
 * BOExportHandlerResultImpl. Init checks the BOName parameter against an allow-list that holds
 * only the current user's table reference, and DoRequest dumps the table that Init stored.
 */
using ServiceManager.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.handlers
{
    public class BOExportHandler : IHttpAsyncHandler, IRequiresSessionState
    {
        /// <summary>
        /// Shared across requests; the handler keeps no other state, which is why IsReusable can
        /// return true.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        
        private class BOExportHandlerResultImpl : AsyncHandlerResultImpl
        {
            private string tableRef;
            private System.Collections.Generic.HashSet<string> AllowedBOExport = new System.Collections.Generic.HashSet<string>();

            public BOExportHandlerResultImpl(DataLayer.ISessionContext context)
            {
                var identityStore = new DataLayer.IdentityStore(context);
                AllowedBOExport.Add(identityStore.CurrentUserTableRef);
            }

            public override void Init(System.Web.HttpContext httpContext, DataLayer.ISessionContext context)
            {
                NameValueCollection par = httpContext.Request.Params;

                if (!String.IsNullOrEmpty(par["BOName"]))
                {
                    tableRef = httpContext.Server.UrlDecode(par["BOName"]);
                }
                // A missing or empty BOName leaves tableRef null, so this check fails unless the
                // allow-list also holds null. A rejected name throws before any dump is built.
                if (!AllowedBOExport.Contains(tableRef))
                {
                    throw new ApplicationException("Unable to export data");
                }
            }

            private void writeXMLToResponse(HttpResponse response, MemoryStream ms)
            {
                // GetBuffer returns the stream's backing array, which can be longer than the data,
                // so only the first ms.Length bytes are written; for example, 1,000 bytes of XML
                // in a 1,024-byte buffer sends 1,000 bytes.
                byte[] binStream = ms.GetBuffer();
                response.OutputStream.Write(binStream, 0, (int)ms.Length);
            }

            public override void DoRequest(HttpResponse response, DataLayer.ISessionContext context)
            {
                try
                {
                    DataLayer.BusinessObjectDumper objDumper = new DataLayer.BusinessObjectDumper(tableRef);
                    MemoryStream ms = objDumper.CreateDump(context);
                    writeXMLToResponse(response, ms);
                }
                catch (Exception ex)
                {
                    LoggingContext logContext = new LoggingContext("SystemLog");
                    _logger.LogError(SubSystemID.MAIN_HANDLER, logContext, ex, " BOExport failed");
                    // Drops any bytes already buffered, so the client gets an empty 500 rather
                    // than a truncated XML file.
                    response.ClearContent();
                    response.StatusCode = 500;
                }
                // Reached after success and after a handled failure, so the async result is
                // completed on both paths.
                SetCompleted();
            }
        }

        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, Object asyncState)
        {
            httpContext.Response.ContentType = "application/octet-stream";
            httpContext.Response.AddHeader("Content-Disposition", String.Format("attachment; filename=\"{0}\"", "DataDump.xml"));
            return new AsyncHandlerResult(new BOExportHandlerResultImpl(new SessionContext(ContextConverter.Convert(httpContext))), httpContext, cb, asyncState);
        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.Close();
        }

        public void ProcessRequest(HttpContext context)
        {
            // Never call because of BeginProcessRequest and EndProcessRequest
            throw new InvalidOperationException();
        }

        public bool IsReusable => true;
    }
}
