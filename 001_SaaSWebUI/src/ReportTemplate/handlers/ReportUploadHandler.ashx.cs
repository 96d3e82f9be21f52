/*
 * Receives one uploaded report file and publishes it to the report server, answering with JSON
 * written into a plain-text response. BeginProcessRequest builds a ReportUploadDataHandlerResult,
 * and its constructor does all the work synchronously. It checks report-template admin rights,
 * validates the upload and asks before overwriting an existing report unless forcePublish is
 * "true". It then publishes and writes either a reportOverride or an exception message. The result
 * signals completion once, through its event and the ASP.NET callback, and EndProcessRequest then
 * closes the wait handle.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using HEAT_Report = SaaS.WebUI.Report.ReportHelper;
using JsonReadWrite;
using SaaS.WebUI.Context;
using DataLayer;

namespace SaaS.WebUI.ReportTemplate.handlers
{
    /// <summary>
    /// ReportUploadHandler: handler to upload Report
    /// </summary>
    public class ReportUploadHandler : IHttpAsyncHandler, IHttpHandler, IRequiresSessionState
    {
        #region IHttpAsyncHandler Members

        /// <summary>
        /// A null context throws before any response exists. Otherwise the whole upload is
        /// processed inside the result's constructor, so by the time this returns, the response is
        /// written and the callback has normally been called.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            if (context == null)
            {
                throw new SaaSException(S._S("Unexpected Error occured in Report Publishing!"));
            }

            // create results call back to encode results in <textarea>
            context.Response.ContentType = "text/plain";
            return new ReportUploadDataHandlerResult(context, cb, extraData);
        }

        /// <summary>
        /// Closes the AutoResetEvent owned by the result, so it cannot be waited on afterwards.
        /// </summary>
        public void EndProcessRequest(IAsyncResult result)
        {
            result.AsyncWaitHandle.Close();
        }

        #endregion

        #region IHttpHandler Members

        /// <summary>
        /// Only the asynchronous pair is supported, so a synchronous call always throws.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Always return true since this is ansyc upload in user session
        /// </summary>
        public bool IsReusable
        {
            // The handler instance holds no state; per-request state lives in the result object.
            get { return true; }
        }

        #endregion

        #region ReportUploadDataHandlerResult : IAsyncResult

        /// <summary>
        /// Per-request IAsyncResult holding the response and the callback, with completion tracked
        /// by m_completed and set at most once.
        /// </summary>
        private class ReportUploadDataHandlerResult : IAsyncResult
        {
            object m_asyncState;
            System.Threading.AutoResetEvent m_completedEvent;
            bool m_completedSynchronously;
            /// <summary>
            /// 0 while running and 1 once SetCompleted has run; it is read with VolatileRead and
            /// set with Interlocked.Exchange.
            /// </summary>
            int m_completed;
            AsyncCallback m_cb;
            HttpResponse m_response;

            object IAsyncResult.AsyncState
            {
                get { return m_asyncState;}
            }

            System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get { return m_completedEvent; }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get { return m_completedSynchronously; }
            }

            bool IAsyncResult.IsCompleted
            {
                get { return CheckCompleted(); }
            }

            /// <summary>
            /// DoRequest catches its own exceptions, so this catch sees only failures from that
            /// error handling. It then marks the request as completed synchronously and tries one
            /// more error response.
            /// </summary>
            public ReportUploadDataHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
            {
                m_asyncState = asyncState;
                m_completedEvent = new AutoResetEvent(false);
                m_completedSynchronously = false;

                m_cb = cb;
                m_response = httpContext.Response;

                try
                {
                    DoRequest(httpContext);
                }
                catch (Exception e)
                {
                    m_completedSynchronously = true;
                    WriteErrorResponse(e);
                }
            }

            /// <summary>
            /// m_completedSynchronously is set only on the constructor's fallback path, so
            /// IsCompleted normally depends on the flag.
            /// </summary>
            private bool CheckCompleted()
            {
                return (m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0);
            }

            /// <summary>
            /// Exchange lets only the first call signal the event and invoke the callback. Later
            /// calls return at once, such as the finally in WriteErrorResponse after a success path
            /// has already completed.
            /// </summary>
            private void SetCompleted()
            {
                if (Interlocked.Exchange(ref m_completed, 1) != 0)
                {
                    return;
                }
                m_completedEvent.Set();
                m_cb(this);
            }

            private void DoRequest(HttpContext ctx)
            {
                try
                {
                    ISessionContext context = new SessionContext(ContextConverter.Convert(ctx));
                    // The admin check runs first and inside the try, so a failing assert becomes
                    // an error response before any file is read.
                    HEAT_Report.ReportTemplateAdminAssert(context);

                    // Exactly one file is accepted. Zero or several files end in an error
                    // response, as do an empty file name or a zero ContentLength below.
                    if (ctx.Request.Files.Count == 0)
                    {
                        throw new SaaSException(S._S("There were no Reports uploaded in http request."));
                    }
                    else if (ctx.Request.Files.Count > 1)
                    {
                        throw new SaaSException(S._S("Can not handle more than one uploaded report in one request."));
                    }

                    HttpPostedFile httpFile = ctx.Request.Files[0];

                    if(httpFile.FileName.Length == 0)
                    {
                        throw new SaaSException(S._S("Uploaded Report is invalid!"));
                    }

                    if(httpFile.ContentLength == 0)
                    {
                        throw new SaaSException(S._S("Uploaded Report has no Content!"));
                    }

                    string reportName = ctx.Request["ReportName"];
                    
                    //do not allow to overwrite the default or the Fallback Report template.
                    if(HEAT_Report.IsDefaultReportTemplate(reportName))
                    {
                        WriteSuccessResponse(S._S("You can not have Report with the name " + reportName + ".Please rename the report and upload it."));
                        SetCompleted();
                        return;
                    }

                    string forcePublish = ctx.Request["forcePublish"];
                    string reportDataSource = ctx.Request["ReportDataSource"];

                    string sOverriteQuestion =
                        S._S(@"Report With Same Name already exists.Overriding the report will cause inconsistency in running/Scheduling existing report.Do you want to Continue?");

                    // Only the exact string "true" skips the existence check. When the report
                    // exists, the overwrite question is returned in reportOverride and nothing is
                    // published.
                    if(forcePublish != "true" && HEAT_Report.IsItemExists(ctx, reportName, ItemTypeEnum.Report))
                    {	// report exists
                        WriteSuccessResponse(sOverriteQuestion);
                    }
                    else
                    {	// report does not exist
                        int srcReportLength = httpFile.ContentLength;
                        byte[] rptByteArray = new byte[srcReportLength];

                        int offset = 0, read;
                        // Stream.Read may return fewer bytes than requested, so reading repeats
                        // until the buffer is full or the stream ends. For example, 10000 bytes
                        // may arrive as 4096 and then 5904.
                        while (offset < srcReportLength && (read = httpFile.InputStream.Read(rptByteArray, offset, srcReportLength - offset)) > 0)
                            offset += read;
                        HEAT_Report.PublishReport(ctx, rptByteArray, reportName, reportDataSource);
                        // An empty reportOverride marks a successful publish.
                        WriteSuccessResponse("");
                    }

                    SetCompleted();
                }
                catch (Exception e)
                {
                    WriteErrorResponse(e);
                }
            }

            /// <summary>
            /// Sends the message plus the inner exception's text, if any. If building that text
            /// fails, a fixed message is sent instead.
            /// </summary>
            public void WriteErrorResponse( Exception e)
            {
                try
                {
                    System.Text.StringBuilder errorMsg = new System.Text.StringBuilder();
                    errorMsg.AppendLine(e.Message);
                    errorMsg.Append(e.InnerException);

                    WriteErrorResponse( errorMsg.ToString() );
                }
                catch(Exception)
                {
                    WriteErrorResponse( S._S("unknown error - can't get error message from an exception") );
                }
            }

            /// <summary>
            /// Writes {"metaData":{"root":"rows","fields":[],"exception":message},"rows":[]} over a
            /// cleared response. The finally completes the request even if writing throws.
            /// </summary>
            public void WriteErrorResponse( string message )
            {
                try
                {
                    m_response.Clear();
                    TextWriterJsonSink json = new TextWriterJsonSink();
                    json.Writer = m_response.Output;

                    json.StartJson();
                        json.StartAttribute("metaData");
                            json.StartObject();
                                json.StartAttribute("root");
                                    json.PutValue("rows");
                                json.StartAttribute("fields");
                                    json.StartArray();
                                    json.EndArray();
                                json.StartAttribute("exception");
                                    json.PutValue(message);
                            json.EndObject();
                                json.StartAttribute("rows");
                                    json.StartArray();
                                    json.EndArray();
                    json.EndJson();
                }
                finally 
                {
                    SetCompleted();
                }
            }

            /// <summary>
            /// Writes {"metaData":{"reportOverride":text}} over a cleared response but does not
            /// complete the request, so callers call SetCompleted afterwards. An exception here
            /// reaches the catch in DoRequest.
            /// </summary>
            public void WriteSuccessResponse(string fileName)
            {
                m_response.Clear();
                TextWriterJsonSink json = new TextWriterJsonSink();
                json.Writer = m_response.Output;

                json.StartJson();
                json.StartAttribute("metaData");
                json.StartObject();
                json.StartAttribute("reportOverride");
                json.PutValue(fileName);
                json.EndObject();
                json.EndJson();
            }

        }

        #endregion
    }
}
