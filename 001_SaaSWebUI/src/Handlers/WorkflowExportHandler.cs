/*
 * Sends one workflow definition as an XML file download through the shared async handler pattern.
 * BeginProcessRequest sets the octet-stream type and wraps a per-request
 * ExportToXMLHandlerResultImpl, and Init reads the definition and type record ids. DoRequest opens
 * a connection, looks up the definition, names the file from its name and version, and writes the
 * XML to the response. A missing definition gives an empty file named
 * Notfound_Version_Notfound.xml; a failure gives an empty 500 and an error log entry.
 */
using ServiceManager.Logging;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.handlers
{
    public class WorkflowExportHandler : IHttpAsyncHandler, IRequiresSessionState
    {
        private class WorkflowExportToXML
        {
        }


        private class ExportToXMLHandlerResultImpl : AsyncHandlerResultImpl
        {
            private string wfDefRecId;
            private string wfTypeRecId;

            public override void Init(System.Web.HttpContext httpContext, DataLayer.ISessionContext context)
            {
                NameValueCollection par = httpContext.Request.Params;

                if (!String.IsNullOrEmpty(par["wfDefRecId"]))
                {
                    wfDefRecId = httpContext.Server.UrlDecode(par["wfDefRecId"]);
                    // wfTypeRecId is read only when wfDefRecId is present, so both stay null when
                    // it is missing.
                    wfTypeRecId = httpContext.Server.UrlDecode(par["wfTypeRecId"]);
                }
            }

            public override void DoRequest(HttpResponse response, DataLayer.ISessionContext context)
            {
                try
                {
                    // The connection is shared by the lookup and the XML write and is closed when
                    // the block ends.
                    using (var conn = new DataLayer.Connection(context))
                    {
                        Services.WorkflowBrief wfBrief = Services.WorkflowController.getWorkflowDefinition(wfDefRecId, wfTypeRecId, context, conn);
                        // The invalid set depends on the platform; on Unix it holds only '/' and
                        // the null character. Example: name "Leave/Approval", version 3 gives
                        // "Leave_Approval_Version_3.xml".
                        var invalidFileNameChars = Path.GetInvalidFileNameChars();

                        char[] validFileNameChars = null;
                        if (wfBrief != null && wfBrief.strName != null)
                        {
                            validFileNameChars = wfBrief.strName.ToCharArray();
                            for (int i = 0; i < validFileNameChars.Length; i++)
                            {
                                if (invalidFileNameChars.Contains(validFileNameChars[i]))
                                {
                                    validFileNameChars[i] = '_';
                                }
                            }
                            // The header is added before writeWorkflowXML writes the body, since
                            // headers must precede the content.
                            response.AddHeader("Content-Disposition", String.Format("attachment; filename=\"{0}_Version_{1}.xml\"", new String(validFileNameChars), wfBrief.version));
                            Services.WorkflowController.writeWorkflowXML(response.Output, wfDefRecId, wfTypeRecId, context, conn);
                        }
                        else
                        {
                            response.AddHeader("Content-Disposition", String.Format("attachment; filename=\"{0}_Version_{1}.xml\"", "Notfound", "Notfound"));
                            LogAccess logger = new LogAccess();
                            logger.LogDebug(SubSystemID.MAIN_HANDLER, new LoggingContext(), "Workflow RecID is not found for export " + wfDefRecId + "\n WorkflowtypeID= " + wfTypeRecId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        response.Clear();
                        response.StatusCode = 500;
                    }
                    catch (Exception)
                    {
                        // Output already sent to the client; status can no longer be changed.
                    }
                    // Builds a session context only to tag the log entry with the application id.
                    LogAccess logger = new LogAccess();
                    HttpContext httpContext = System.Web.HttpContext.Current;
                    Microsoft.AspNetCore.Http.HttpContext httpCtx = ContextConverter.Convert(httpContext);
                    var sessionContext = new SessionContext(httpCtx);
                    LoggingContext logContext = new LoggingContext(sessionContext.ApplicationID());

                    logger.LogError(SubSystemID.MAIN_HANDLER, logContext, ex, " WorkflowExportHandler failed");
                }

                SetCompleted();
            }

        }


        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, Object asyncState)
        {
            httpContext.Response.ContentType = "application/octet-stream";
            // No Content-Disposition is set here; DoRequest adds it once the workflow name is
            // known.
            return new AsyncHandlerResult(new ExportToXMLHandlerResultImpl(), httpContext, cb, asyncState);
        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            // Closes the wait handle of the finished AsyncHandlerResult; nothing else is returned.
            asyncResult.AsyncWaitHandle.Close();
        }

        public void ProcessRequest(HttpContext context)
        {
            // Never call because of BeginProcessRequest and EndProcessRequest
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Reusable because per-request values live in the result object, not in the handler.
        /// </summary>
        public bool IsReusable => true;
    }
}
