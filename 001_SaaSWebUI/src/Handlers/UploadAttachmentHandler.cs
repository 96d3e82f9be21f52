/*
 * Accepts a multi-file upload as an asynchronous System.Web handler and answers with JSON on a
 * text/plain response. BeginProcessRequest creates UploadAttachmentDataHandlerResult, whose
 * constructor checks the request size and validates each posted file: an optional malware scan,
 * empty content and allowed extension. It builds an AttachmentInsert for each file that passes.
 * Valid operations run on a thread-pool thread in DoRequest, which then writes the result. When
 * nothing is valid, or validation throws, the response is written synchronously inside the
 * constructor, and every written response ends in SetCompleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using DataLayer;
using AttachmentIdEntry = SaaS.WebUI.JsonObject<string, string>;
using ErrorEntry = SaaS.WebUI.JsonObject<string, string>;
using JsonReadWrite;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers
{
    public class UploadAttachmentHandler : IHttpAsyncHandler, System.Web.SessionState.IRequiresSessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
        {
            // Set before any processing, so both the synchronous and the asynchronous paths answer
            // as text/plain.
            httpContext.Response.ContentType = "text/plain";
            return new UploadAttachmentDataHandlerResult(httpContext, cb, asyncState);
        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            // Called by ASP.NET after the callback fires; it releases the AutoResetEvent.
            asyncResult.AsyncWaitHandle.Close();
        }

        public void ProcessRequest(HttpContext context)
        {
            // Only the asynchronous entry points are supported; this one always throws.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Per-request IAsyncResult that also does the work; completion is tracked by m_completed
        /// and m_completedSynchronously.
        /// </summary>
        private class UploadAttachmentDataHandlerResult : IAsyncResult
        {
            private object m_asyncState;
            private System.Threading.AutoResetEvent m_completedEvent;
            private bool m_completedSynchronously;
            /// <summary>
            /// Holds 0 until SetCompleted runs, then 1. It is changed only through Interlocked, so
            /// completion fires once.
            /// </summary>
            private int m_completed;
            private AsyncCallback m_cb;
            private HttpResponse m_response;

            object IAsyncResult.AsyncState
            {
                get
                {
                    return m_asyncState;
                }
            }

            System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get
                {
                    return m_completedEvent;
                }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get
                {
                    return m_completedSynchronously;
                }
            }

            bool IAsyncResult.IsCompleted
            {
                get
                {
                    return CheckCompleted();
                }
            }

            /// <summary>
            /// Validation runs on the request thread. When the answer is written synchronously, the
            /// callback fires before BeginProcessRequest returns.
            /// </summary>
            public UploadAttachmentDataHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
            {
                m_asyncState = asyncState;
                m_completedEvent = new System.Threading.AutoResetEvent(false);
                m_completedSynchronously = false;
                m_cb = cb;
                m_response = httpContext.Response;
                try
                {
                    // Rejects oversized requests by their declared length before any file is
                    // touched.
                    if (httpContext.Request.ContentLength > Global.MaxAllowedContentLengthBytes)
                        throw new Exception("Maximum request length exceeded.");

                    if (httpContext.Request.Files.Count == 0)
                        throw new Exception(S._S("There were no files uploaded in http request."));

                    List<ErrorMessage> errors;
                    List<AttachmentOp> attachmentInsertsList = CreateAttachmentInsertsList(httpContext, out errors);
                    // Only valid inserts go to the thread pool, and the validation errors travel
                    // with them, so a single response lists both.
                    if (attachmentInsertsList.Any())
                    {
                        ThreadPool.QueueUserWorkItem(DoRequest, new AttachmentOpsAndErrors { AttachmentOps= attachmentInsertsList, Errors = errors });
                    }
                    else
                    {
                        // Every posted file yields either an error or an insert, and at least one
                        // file exists here, so this branch always has errors to write.
                        if (errors.Any())
                        {
                            m_completedSynchronously = true;
                            WriteResponse(new AttachmentOpsAndErrors { Errors = errors });

                        }
                    }
                }
                catch (Exception e)
                {
                    // Marked synchronous before writing, so IsCompleted already reports true when
                    // the callback runs.
                    m_completedSynchronously = true;
                    WriteErrorResponse(GetErrorMessage(e));
                }
            }

            /// <summary>
            /// Collects one AttachmentInsert per acceptable file and one ErrorMessage per rejected
            /// file. All inserts share the object ID, object type and relationship tag read from
            /// the request.
            /// </summary>
            private List<AttachmentOp> CreateAttachmentInsertsList(HttpContext httpContext, out List<ErrorMessage> errors)
            {
                errors = new List<ErrorMessage>();

                string objectId = httpContext.Request["objectId"];
                string objectType = httpContext.Request["objectType"];
                string relationshipTag = httpContext.Request["relationshipTag"];

                var attachmentInsertsList = new List<AttachmentOp>();

                SessionContext sessionContext = new SessionContext(ContextConverter.Convert(httpContext));

                var globalConstants = GlobalConstants.getGlobalConstantByName("AntiMalwareScanForAttachmentsEnabled", sessionContext);
                // Scanning is on only when the constant exists and equals "True" in any letter
                // case.
                if (globalConstants != null && globalConstants.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    // The engine and the session are disposed when the method returns, after every
                    // file has been scanned.
                    using var defender = global::Security.Antimalware.Defender.Initialize("AppServer");
                    using var session = global::Security.Antimalware.DefenderSession.OpenSession(defender);
                    for (int i = 0; i < httpContext.Request.Files.Count; i++)
                    {
                        var uploadedFile = httpContext.Request.Files[i];
                        string fileName = Path.GetFileName(uploadedFile.FileName);

                        // Empty files are rejected before any scan.
                        if (uploadedFile.ContentLength == 0)
                        {
                            errors.Add(new ErrorMessage { FileName = fileName, Message = S._S($"File {fileName} has no Content!") });
                            continue;
                        }
                        var scanResult = session.ScanStream(uploadedFile.InputStream, fileName);

                        // Any result other than Success is reported as malicious content, and the
                        // file is skipped.
                        if (scanResult == global::Security.Antimalware.DefenderScanResult.Success)
                        {
                            var attachmentInsert = new AttachmentInsert(uploadedFile.InputStream, fileName, httpContext.Request.UserHostName, objectId, objectType, relationshipTag, sessionContext) { Name = fileName };
                            // The extension check runs after the scan, so a clean file with a
                            // restricted extension gets only the extension error, and a malicious
                            // file gets only the malware error.
                            if (!DataLayer.AttachmentsController.ValidateAttachmentType(fileName, sessionContext))
                            {
                                errors.Add(new ErrorMessage { FileName = fileName, Message = $"{fileName} {S._S("has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.")}" });
                            }
                            else
                            {
                                attachmentInsertsList.Add(attachmentInsert);
                            }
                        }
                        else
                        {
                            errors.Add(new ErrorMessage { FileName = fileName, Message = $"{fileName} {S._S("the malicious content has been detected. Please contact your System Administrator for upload.")}" });
                        }
                    }
                }
                else
                {
                    // The same checks without scanning: empty content first, then the extension.
                    for (int i = 0; i < httpContext.Request.Files.Count; i++)
                    {
                        HttpPostedFile uploadedFile = httpContext.Request.Files[i];

                        string fileName = Path.GetFileName(uploadedFile.FileName);

                        if (uploadedFile.ContentLength == 0)
                        {
                            errors.Add(new ErrorMessage { FileName = fileName, Message = string.Format(S._S("File {0} has no Content!"), fileName) });
                            continue;
                        }

                        var attachmentInsert = new AttachmentInsert(uploadedFile.InputStream, fileName, httpContext.Request.UserHostName, objectId, objectType, relationshipTag, sessionContext) { Name = fileName };

                        if (!DataLayer.AttachmentsController.ValidateAttachmentType(fileName, sessionContext))
                        {
                            errors.Add(new ErrorMessage { FileName = fileName, Message = $"{fileName} {S._S("has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.")}" });
                        }
                        else
                        {
                            attachmentInsertsList.Add(attachmentInsert);
                        }
                    }
                }

                return attachmentInsertsList;
            }


            private bool CheckCompleted()
            {
                // Counts as complete when the answer was written during construction, or once
                // SetCompleted has stored 1.
                return m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0;
            }

            private void SetCompleted()
            {
                // Exchange returns the old value, so a second call sees 1 and returns without
                // signalling or calling back again.
                if (Interlocked.Exchange(ref m_completed, 1) != 0)
                {
                    return;
                }
                m_completedEvent.Set();
                m_cb(this);
            }


            /// <summary>
            /// Thread-pool entry point. It executes each insert in list order and, after each one,
            /// drops cached business-object entries for that insert's object type.
            /// </summary>
            private void DoRequest(Object x)
            {
                try
                {
                    if (x is AttachmentOpsAndErrors attachmentOpsAndErrors)
                    {
                        if (attachmentOpsAndErrors.AttachmentOps != null)
                        {
                            foreach (var attachmentOp in attachmentOpsAndErrors.AttachmentOps)
                            {
                                attachmentOp.Execute();
                                // invalidate cache for current object
                                if (attachmentOp is AttachmentInsert attachmentInsert)
                                {
                                    // Keys come from GetBusinessObjectCacheKeys for the insert's
                                    // MasterTableRef and are deleted from the shared cache.
                                    var cacheKeysToForget = Services.Save.GetBusinessObjectCacheKeys(null, attachmentInsert.MasterTableRef, attachmentOp.SessionContext).Select(k => k.ToString());
                                    HEAT.Cache.HeatCacheController.Cache.Delete(cacheKeysToForget);
                                }
                            }
                        }
                        // Reached only after every operation ran without throwing, so the IDs
                        // written are read from the executed inserts.
                        WriteResponse(attachmentOpsAndErrors);
                    }
                }
                catch (Exception e)
                {
                    // An exception stops the remaining operations. The response then carries only
                    // this message, without the IDs of inserts already run or the earlier
                    // validation errors.
                    WriteErrorResponse(GetErrorMessage(e));
                }
            }

            /// <summary>
            /// Joins the message chain from outer to inner, each followed by a newline: outer "A"
            /// with inner "B" gives "A\nB\n". For any non-null exception the result is non-empty.
            /// </summary>
            private string GetErrorMessage(Exception e)
            {
                string ret = "";

                try
                {
                    while (e != null)
                    {
                        ret = ret + e.Message + "\n";
                        e = e.InnerException;
                    }
                }
                catch (Exception)
                {
                    ret = S._S("unknown error - can't get error message from an exception");
                }

                return ret;
            }

            private void WriteErrorResponse(string errormessage)
            {
                // An empty message writes nothing and skips SetCompleted. Callers here always pass
                // GetErrorMessage output, which is never empty.
                if (!string.IsNullOrEmpty(errormessage))
                {
                    var error = new ErrorMessage { Message = errormessage };
                    WriteResponse(new AttachmentOpsAndErrors { Errors = new List<ErrorMessage>() { error } });
                }
            }

            /// <summary>
            /// Builds the JSON body. attachmentIds lists a name/ID entry per operation, plus
            /// attachmentId when there is exactly one. Errors go under metaData.exceptions as file
            /// name/message entries, plus metaData.exception for a single error, followed by an
            /// empty rows array.
            /// </summary>
            private void WriteResponse(AttachmentOpsAndErrors attachmentOpsAndErrors)
            {
                try
                {
                    // Clears anything already buffered, so only this JSON is sent.
                    m_response.Clear();
                    TextWriterJsonSink ser = new TextWriterJsonSink();
                    ser.Writer = m_response.Output;

                    ser.StartJson();

                    if (attachmentOpsAndErrors.AttachmentOps != null &&attachmentOpsAndErrors.AttachmentOps.Any())
                    {
                        ser.StartAttribute("attachmentIds");
                        ser.StartArray();
                        foreach (var item in attachmentOpsAndErrors.AttachmentOps)
                        {
                            var jsonEntry = new AttachmentIdEntry(item.Name, item.ID);
                            ser.PutValue(jsonEntry);
                        }
                        ser.EndArray();

                        if (attachmentOpsAndErrors.AttachmentOps.Count == 1)
                        {
                            ser.StartAttribute("attachmentId");
                            ser.PutValue(attachmentOpsAndErrors.AttachmentOps[0].ID);
                        }
                    }

                    if (attachmentOpsAndErrors.Errors != null && attachmentOpsAndErrors.Errors.Any())
                    {
                        // metaData declares root "rows" with no fields and is followed by an empty
                        // rows array, giving an empty record set that carries the errors.
                        ser.StartAttribute("metaData");
                        ser.StartObject();
                        ser.StartAttribute("root");
                        ser.PutValue("rows");
                        ser.StartAttribute("fields");
                        ser.StartArray();
                        ser.EndArray();
                        ser.StartAttribute("exceptions");
                        ser.StartArray();
                        foreach (var error in attachmentOpsAndErrors.Errors)
                        {
                            var jsonEntry = new ErrorEntry(error.FileName, error.Message);
                            ser.PutValue(jsonEntry);
                        }
                        ser.EndArray();

                        if (attachmentOpsAndErrors.Errors.Count == 1)
                        {
                            ser.StartAttribute("exception");
                            ser.PutValue(attachmentOpsAndErrors.Errors[0].Message);
                        }

                        ser.EndObject();
                        ser.StartAttribute("rows");
                        ser.StartArray();
                        ser.EndArray();
                    }
                    ser.EndJson();
                }
                finally
                {
                    // Runs even if serializing throws, so ASP.NET is always told the request has
                    // finished.
                    SetCompleted();
                }
            }
        }

        public bool IsReusable
        {
            get
            {
                // The handler has no fields and each request keeps its state in its own result
                // object, so one handler instance can serve many requests.
                return true;
            }
        }

        private class ErrorMessage
        {
            /// <summary>
            /// Null for request-level errors written by WriteErrorResponse.
            /// </summary>
            public string FileName;
            public string Message;
        }

        /// <summary>
        /// Carries what DoRequest needs from the request thread and what WriteResponse serializes;
        /// either list may be null.
        /// </summary>
        private class AttachmentOpsAndErrors
        {
            public List<ErrorMessage> Errors;
            public List<AttachmentOp> AttachmentOps;
        }
    }
}
