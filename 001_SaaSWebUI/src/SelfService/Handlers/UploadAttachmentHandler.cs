/*
 * Serves attachment uploads as an asynchronous HTTP handler. BeginProcessRequest uses the
 * multiplefiles request value to pick a single-file or a multi-file result object. Each result
 * object runs its checks in its constructor on the request thread, then queues the storing work to
 * the thread pool. Checks that fail in the constructor are answered at once as JSON, and the
 * result is marked as completed synchronously. On the worker thread the attachment operations are
 * executed and a JSON response with the new attachment ids, or with error messages, is written.
 * Completion goes through an interlocked flag that sets the wait handle and calls the ASP.NET
 * callback, after which EndProcessRequest closes the handle.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using Contracts = SaaS.WebUI;
using DataLayer;
using System.Collections.Generic;
using System.Linq;
using Security.Antimalware;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.MetadataServices;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.SelfService.Handlers
{
    public class UploadAttachmentHandler : IHttpAsyncHandler, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Only a value that bool.TryParse reads as true, such as "true" or "True", picks the
        /// multi-file path. A missing or unparsable value leaves isBool false and picks the
        /// single-file path. The chosen object starts its work in its constructor, so returning it
        /// is all this method has to do.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
        {
            httpContext.Response.ContentType = "text/plain";
            string multiplefilesStr = httpContext.Request["multiplefiles"];
            bool isBool = false;
            bool.TryParse(multiplefilesStr, out isBool);
            if (!isBool)
                return new UploadAttachmentDataHandlerResult(httpContext, cb, asyncState);
            return new UploadMultipleAttachmentDataHandlerResult(httpContext, cb, asyncState);
        }

        /// <summary>
        /// Called by ASP.NET after the result has signalled completion. It closes the
        /// AutoResetEvent exposed as AsyncWaitHandle, so the result must not be waited on
        /// afterwards.
        /// </summary>
        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.Close();
        }

        /// <summary>
        /// Only the asynchronous Begin/End pair is supported; a synchronous call fails with
        /// InvalidOperationException.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The handler keeps no per-request fields; each request gets its own result object from
        /// BeginProcessRequest.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// Result for a single uploaded file. Validation and the choice between insert and update
        /// happen in the constructor, and the storing runs in DoRequest on a pool thread. The body
        /// is written by WriteSuccessResponse or WriteErrorResponse.
        /// </summary>
        class UploadAttachmentDataHandlerResult : IAsyncResult
        {
            private object m_asyncState;
            private System.Threading.AutoResetEvent m_completedEvent;
            private bool m_completedSynchronously;
            /// <summary>
            /// 0 until the first SetCompleted call, then 1. It is read with VolatileRead and
            /// written with Interlocked.Exchange because both the request thread and the worker
            /// look at it.
            /// </summary>
            private int m_completed;
            private AsyncCallback m_cb;
            private HttpResponse m_response;
            /// <summary>
            /// Converted context captured on the request thread, so DoRequest can pass it to the
            /// change-log helper later on the pool thread.
            /// </summary>
            private Microsoft.AspNetCore.Http.HttpContext m_context;

            object IAsyncResult.AsyncState
            {
                get { return m_asyncState; }
            }

            System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get { return m_completedEvent; }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get { return m_completedSynchronously; }
            }

            /// <summary>
            /// True either when the constructor already failed and answered, or when SetCompleted
            /// has run on the worker.
            /// </summary>
            bool IAsyncResult.IsCompleted
            {
                get { return CheckCompleted(); }
            }

            public UploadAttachmentDataHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
            {
                m_asyncState = asyncState;
                m_completedEvent = new System.Threading.AutoResetEvent(false);
                m_completedSynchronously = false;
                m_cb = cb;
                m_response = httpContext.Response;
                
                // the following method throws exceptions, we want to 
                // handle these exceptions in here, so we wrap the initialization of the
                // attachment op in this try-catch
                try
                {
                    var context = SaaS.WebUI.Context.ContextConverter.Convert(httpContext);
                    m_context = context;

                    // The limit is checked against the whole request's ContentLength, not per
                    // file. Going over it lands in the catch with the message "Maximum request
                    // length exceeded.".
                    if (httpContext.Request.ContentLength > global::SaaS.WebUI.Global.MaxAllowedContentLengthBytes)
                    {
                        throw new Exception(String.Format("Maximum request length exceeded."));
                    }

                    // Only the first posted file is handled. Path.GetFileName drops any directory
                    // part a client sends, so "C:\docs\a.txt" becomes "a.txt" before the extension
                    // check.
                    string attachmenName = Path.GetFileName(httpContext.Request.Files[0].FileName);
                    SessionContext sessionContext = new SessionContext(context);

                    if (!AttachmentsController.ValidateAttachmentType(attachmenName, sessionContext))
                        throw new Exception(attachmenName + " has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.");

                    string objectId = httpContext.Request["objectId"];
                    string objectType = httpContext.Request["objectType"];
                    string forceSaveInDBStr = httpContext.Request["forceSaveInDB"];
                    bool forceSaveInDB = false;
                    // A missing or unparsable forceSaveInDB keeps the default false; only a value
                    // such as "true" switches to database storage below.
                    if (!String.IsNullOrEmpty(forceSaveInDBStr))
                    {
                        bool.TryParse(forceSaveInDBStr, out forceSaveInDB);
                    }

                    AttachmentOp attachmentOp;
                    // Without an objectType, the objectId is taken as the record id and an update
                    // op is built. With one, an insert op ties the new file to that object.
                    if (String.IsNullOrEmpty(objectType))
                    {
                        string recordId = objectId;
                        // check if the att is not already associated with an object
                        attachmentOp = new AttachmentUpdate(sessionContext, httpContext, recordId, String.Empty);
                    }
                    else
                    {
                        // A relationshipTag sent in the request wins. Otherwise it is looked up
                        // from the object type's metadata, which gives an empty string when
                        // nothing matches.
                        string relationshipTag = httpContext.Request["relationshipTag"];
                        if (string.IsNullOrEmpty(relationshipTag))
                            relationshipTag = UpdateRelationshipTag(objectType, httpContext);
                        attachmentOp = new AttachmentInsert(sessionContext, httpContext, objectId, objectType, relationshipTag);
                    }

                    // Overrides whatever save type the op was created with.
                    if (forceSaveInDB)
                    {
                        attachmentOp.SaveType = AttachmentsSaveType.Database;
                    }

                    // Runs on the request thread before the op is handed to the pool, so it
                    // happens before Execute.
                    MetadataProjectController.ApplyCurrentMetadataProject(context, new SaaS.WebUI.SessionContext(context));

                    // The op becomes the state argument of DoRequest; from here on the response is
                    // written on the pool thread.
                    System.Threading.ThreadPool.QueueUserWorkItem(DoRequest, attachmentOp);
                }
                catch (Exception exc)
                {
                    // Marks the result as finished on this thread. WriteErrorResponse then calls
                    // SetCompleted, which signals the event and invokes the ASP.NET callback
                    // before the constructor returns.
                    m_completedSynchronously = true;

                    WriteErrorResponse(exc);
                }
            }


            /// <summary>
            /// Takes the first entry in the table metadata's Relationships whose key starts with
            /// "Attachment#." and returns its Tag; a key "Attachment#.Notes" would supply the tag,
            /// for example. Returns an empty string when either the metadata or such a relationship
            /// is missing. It is static so the multi-file path can reuse it.
            /// </summary>
            public static string UpdateRelationshipTag(string objectType, HttpContext httpContext)
            {
                var context = SaaS.WebUI.Context.ContextConverter.Convert(httpContext);
                ITableMetaData metadata = DataLayer.Meta.Readonly.Get<ITableMetaData>(objectType, new SessionContext(context));
                if (metadata != null)
                {
                    IRelationshipMetaData relationshipMetaData = metadata.Relationships.FirstOrDefault(p => p.Key.StartsWith("Attachment#.")).Value;
                    if (relationshipMetaData == null)
                        return string.Empty;
                    return relationshipMetaData.Tag;
                }
                return string.Empty;
            }
            
            private bool CheckCompleted()
            {
                return m_completedSynchronously || System.Threading.Thread.VolatileRead(ref m_completed) != 0;
            }

            /// <summary>
            /// Completes at most once. The first caller swaps m_completed from 0 to 1, signals the
            /// wait handle and invokes the callback. Any later call sees 1 and returns, so a second
            /// call from another path does nothing.
            /// </summary>
            private void SetCompleted()
            {
                if (System.Threading.Interlocked.Exchange(ref m_completed, 1) != 0)
                {
                    return;
                }
                m_completedEvent.Set();
                m_cb(this);
            }

            /// <summary>
            /// Runs on a pool thread. The success body is written and completion signalled before
            /// the optional change-log step, so that step does not hold up the reply.
            /// </summary>
            private void DoRequest(Object x)
            {
                try
                {
                    Microsoft.AspNetCore.Http.HttpContext httpContext = m_context;
                    AttachmentOp attachmentOp = x as AttachmentOp;
                    attachmentOp.Execute();
                    WriteSuccessResponse(attachmentOp.Name, attachmentOp.ID);

                    SetCompleted();

                    // Change-log entries are written only for inserts stored in the database whose
                    // MasterTableRef is "ServiceReqFulfillmentPlan#Email".
                    if (attachmentOp.SaveType == AttachmentsSaveType.Database &&
                        attachmentOp is AttachmentInsert &&
                        (attachmentOp as AttachmentInsert).MasterTableRef == "ServiceReqFulfillmentPlan#Email")//It is not time crucial operation, so we can wait doesn't send response to client
                    {
                        var session = attachmentOp.SessionContext;
                        // The transaction id is set on the session before the connection and the
                        // helper are created.
                        ChangeLogger.SetTxIdInSessionContext((ISessionContextEx)session);
                        using (Connection conn = new Connection(session))
                        {
                            ChangeLogHelper cLogHelper = new ChangeLogHelper(session, httpContext);
                            // Records a "C" entry for the new id in Attachment# and saves it. It
                            // then clears the helper before recording and saving a second "C"
                            // entry for the same id in FusionAttachments#.
                            cLogHelper.AddChangeLogState("C",
                                attachmentOp.ID, "Attachment#",
                                conn, null);
                            cLogHelper.Save(conn);
                            cLogHelper.Clear();
                            cLogHelper.AddChangeLogState("C",
                                attachmentOp.ID, "FusionAttachments#",
                                conn, null);
                            cLogHelper.Save(conn);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Once SetCompleted has run, the response is already finished, so a failure in
                    // the change-log step is not reported. Failures before that point, such as
                    // from Execute, still produce an error response.
                    if (System.Threading.Thread.VolatileRead(ref m_completed) == 0)
                        WriteErrorResponse(exc);
                }
            }

            /// <summary>
            /// Joins the message of the exception and of each inner exception, each followed by a
            /// newline. For example, an outer "Save failed" wrapping "Disk full" gives "Save
            /// failed\nDisk full\n". If building that text throws, a fixed localized message is
            /// sent instead.
            /// </summary>
            private void WriteErrorResponse(Exception e)
            {
                string errorMessage;
                try
                {
                    errorMessage = "";
                    while (e != null)
                    {
                        errorMessage += e.Message + "\n";
                        e = e.InnerException;
                    }
                    WriteErrorResponse(errorMessage);
                }
                catch (Exception)
                {
                    errorMessage = S._S("unknown error - can't get error message from an exception");
                    WriteErrorResponse(errorMessage);
                }
            }

            /// <summary>
            /// Replaces anything already buffered with an object holding metaData {root: "rows",
            /// fields: [], exception: message} and an empty rows array. The finally block completes
            /// the request even when writing fails.
            /// </summary>
            private void WriteErrorResponse(string message)
            {
                try
                {
                    m_response.Clear();
                    JsonReadWrite.TextWriterJsonSink sink = new JsonReadWrite.TextWriterJsonSink();
                    sink.Writer = m_response.Output;
                    sink.StartJson();
                    sink.StartAttribute("metaData");
                    sink.StartObject();
                    sink.StartAttribute("root");
                    sink.PutValue("rows");
                    sink.StartAttribute("fields");
                    sink.StartArray();//[]
                    sink.EndArray();
                    sink.StartAttribute("exception");
                    sink.PutValue(message);
                    sink.EndObject();

                    sink.StartAttribute("rows");
                    sink.StartArray();//[]
                    sink.EndArray();

                    sink.EndJson();
                }
                finally
                {
                    SetCompleted();
                }
            }

            /// <summary>
            /// Writes attachmentId at the top level and again inside metaData, next to fileName and
            /// uploaded: true. It does not complete the request; DoRequest calls SetCompleted right
            /// after it.
            /// </summary>
            private void WriteSuccessResponse(string fileName, string attachmentId)
            {
                m_response.Clear();
                JsonReadWrite.TextWriterJsonSink sink = new JsonReadWrite.TextWriterJsonSink();
                sink.Writer = m_response.Output;
                sink.StartJson();

                sink.StartAttribute("attachmentId");
                sink.PutValue(attachmentId);

                sink.StartAttribute("metaData");
                sink.StartObject();

                sink.StartAttribute("fileName");
                sink.PutValue(fileName);
                sink.StartAttribute("attachmentId");
                sink.PutValue(attachmentId);

                sink.StartAttribute("uploaded");
                sink.PutValue(true);

                sink.EndObject();
                sink.EndJson();
            }
        }

        /// <summary>
        /// Result for a request carrying several files. The constructor sorts the files into ops
        /// and per-file errors, and DoRequest executes the ops on a pool thread. WriteResponse then
        /// reports both ids and errors in one JSON body.
        /// </summary>
        class UploadMultipleAttachmentDataHandlerResult : IAsyncResult
        {
            private object m_asyncState;
            private System.Threading.AutoResetEvent m_completedEvent;
            private bool m_completedSynchronously;
            private int m_completed;
            private AsyncCallback m_cb;
            private HttpResponse m_response;

            object IAsyncResult.AsyncState
            {
                get { return m_asyncState; }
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

            public UploadMultipleAttachmentDataHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
            {
                m_asyncState = asyncState;
                m_completedEvent = new System.Threading.AutoResetEvent(false);
                m_completedSynchronously = false;
                m_cb = cb;
                m_response = httpContext.Response;

                try
                {
                    // Same whole-request size limit as the single-file path.
                    if (httpContext.Request.ContentLength > global::SaaS.WebUI.Global.MaxAllowedContentLengthBytes)
                    {
                        throw new Exception(String.Format("Maximum request length exceeded."));
                    }

                    // Zero posted files is a request-level error, unlike an empty file, which only
                    // adds a per-file error.
                    if (httpContext.Request.Files.Count == 0)
                        throw new Exception(S._S("There were no files uploaded in http request."));

                    List<ErrorMessage> errors;
                    var attachmentOps = CreateAttachmentCommands(httpContext, out errors);

                    // With at least one op, the work goes to the pool together with the errors
                    // gathered so far. With none, the errors are answered right away on this
                    // thread.
                    if (attachmentOps.Any())
                        System.Threading.ThreadPool.QueueUserWorkItem(DoRequest, new AttachmentOpsAndErrors { 
                            AttachmentOps = attachmentOps, Errors = errors
                            });
                    else
                    {
                        m_completedSynchronously = true;
                        // If every file was skipped by ShouldUploadFile and none failed, the
                        // errors list is empty and WriteResponse writes a JSON object with no
                        // attributes.
                        WriteResponse(new AttachmentOpsAndErrors()
                        {
                            Errors = errors
                        });
                    }
                }
                catch (Exception exc)
                {
                    m_completedSynchronously = true;

                    WriteErrorResponse(GetErrorMessage(exc));
                }
            }

            /// <summary>
            /// Builds one op per accepted file and one ErrorMessage per rejected file. The scanning
            /// branch runs when the AntiMalwareScanForAttachmentsEnabled global constant equals
            /// "True", ignoring case. Its checks per file are, in order: empty content, scan
            /// result, extension, then ShouldUploadFile. The other branch runs the same checks
            /// without the scan. A file left out by ShouldUploadFile gets no error entry.
            /// </summary>
            private List<AttachmentOp> CreateAttachmentCommands(HttpContext httpContext, out List<ErrorMessage> errors)
            {
                List<AttachmentOp> ops = new List<AttachmentOp>();
                errors = new List<ErrorMessage>();
                string objectId = httpContext.Request["objectId"];
                string objectType = httpContext.Request["objectType"];
                string forceSaveInDBStr = httpContext.Request["forceSaveInDB"];
                bool forceSaveInDB = false;
                if (!String.IsNullOrEmpty(forceSaveInDBStr))
                {
                    bool.TryParse(forceSaveInDBStr, out forceSaveInDB);
                }
                var context = ContextConverter.Convert(httpContext);
                var localSessionContext = new SessionContext(context);

                var attachmentsAntiMalwareScanEnabled = GlobalConstants.getGlobalConstantByName("AntiMalwareScanForAttachmentsEnabled", localSessionContext);

                if (attachmentsAntiMalwareScanEnabled != null && attachmentsAntiMalwareScanEnabled.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    // The scanner and its session are opened once for all files and disposed when
                    // the loop ends, before any op executes on the pool thread.
                    using (var defender = Defender.Initialize("AppServer"))
                    using (var session = DefenderSession.OpenSession(defender))
                    {
                        for (var i = 0; i < httpContext.Request.Files.Count; i++)
                        {
                            var attachment = httpContext.Request.Files[i];
                            var attachmentFileName = Path.GetFileName(attachment.FileName);

                            // Empty files are rejected before they are scanned.
                            if (attachment.ContentLength == 0)
                            {
                                errors.Add(new ErrorMessage
                                {
                                    FileName = attachmentFileName,
                                    Message = S._S(String.Format("File {0} has no Content!", attachmentFileName))
                                });
                                continue;
                            }

                            // Any result other than Clean sends the file to the malicious-content
                            // error in the else branch.
                            var attachmentScanResult = session.ScanStream(attachment.InputStream, attachmentFileName);

                            if (attachmentScanResult == DefenderScanResult.Clean)
                            {
                                if (!AttachmentsController.ValidateAttachmentType(attachmentFileName, localSessionContext))
                                {
                                    errors.Add(new ErrorMessage
                                    {
                                        FileName = attachmentFileName,
                                        Message = String.Format("{0} {1}", attachmentFileName, S._S("has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload."))
                                    });
                                    continue;
                                }

                                if (ShouldUploadFile(httpContext, attachmentFileName))
                                {
                                    AttachmentOp attachmentOp;
                                    if (String.IsNullOrEmpty(objectType))
                                    {
                                        var recordId = objectId;
                                        // check if the att is not already associated with an object
                                        attachmentOp = new AttachmentUpdate(localSessionContext, httpContext, recordId, String.Empty);
                                    }
                                    else
                                    {
                                        var relationshipTag = httpContext.Request["relationshipTag"];
                                        if (string.IsNullOrEmpty(relationshipTag))
                                            relationshipTag = UploadAttachmentDataHandlerResult.UpdateRelationshipTag(objectType, httpContext);
                                        // Unlike the single-file path, the insert op is built from
                                        // this file's own stream and name, together with the host
                                        // name and a new session context.
                                        attachmentOp = new AttachmentInsert(attachment.InputStream, attachmentFileName, httpContext.Request.UserHostName, objectId, objectType, relationshipTag, new SessionContext(context));
                                    }
                                    if (forceSaveInDB)
                                    {
                                        attachmentOp.SaveType = AttachmentsSaveType.Database;
                                    }

                                    ops.Add(attachmentOp);
                                }
                            }
                            else
                                errors.Add(new ErrorMessage
                                {
                                    FileName = attachmentFileName,
                                    Message = String.Format("{0} {1}", attachmentFileName, S._S("the malicious content has been detected. Please contact your System Administrator for upload."))
                                });
                        }
                    }
                }
                else
                {
                    for (var i = 0; i < httpContext.Request.Files.Count; i++)
                    {
                        var attachment = httpContext.Request.Files[i];
                        var attachmentFileName = Path.GetFileName(attachment.FileName);

                        if (attachment.ContentLength == 0)
                        {
                            errors.Add(new ErrorMessage
                            {
                                FileName = attachmentFileName,
                                Message = S._S(String.Format("File {0} has no Content!", attachmentFileName))
                            });
                            continue;
                        }

                        if (!AttachmentsController.ValidateAttachmentType(attachmentFileName, localSessionContext))
                        {
                            errors.Add(new ErrorMessage
                            {
                                FileName = attachmentFileName,
                                Message = String.Format("{0} {1}", attachmentFileName, S._S("has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload."))
                            });
                            continue;
                        }

                        if (ShouldUploadFile(httpContext, attachmentFileName))
                        {
                            AttachmentOp attachmentOp;
                            if (String.IsNullOrEmpty(objectType))
                            {
                                var recordId = objectId;
                                // check if the att is not already associated with an object
                                attachmentOp = new AttachmentUpdate(localSessionContext, httpContext, recordId, String.Empty);
                            }
                            else
                            {
                                var relationshipTag = httpContext.Request["relationshipTag"];
                                if (string.IsNullOrEmpty(relationshipTag))
                                    relationshipTag = UploadAttachmentDataHandlerResult.UpdateRelationshipTag(objectType, httpContext);
                                attachmentOp = new AttachmentInsert(attachment.InputStream, attachmentFileName, httpContext.Request.UserHostName, objectId, objectType, relationshipTag, new SessionContext(context));
                            }
                            if (forceSaveInDB)
                            {
                                attachmentOp.SaveType = AttachmentsSaveType.Database;
                            }

                            ops.Add(attachmentOp);
                        }
                    }
                }
                return ops;
            }

            /// <summary>
            /// A file is uploaded when its name is non-empty and either no files value was posted
            /// or that value contains the name as a substring. For example, files="a.txt,b.txt"
            /// accepts "a.txt" and rejects "c.txt".
            /// </summary>
            private bool ShouldUploadFile(HttpContext httpContext, string filename)
            {
                string filenames = httpContext.Request["files"];
                return !string.IsNullOrEmpty(filename) && (filenames == null || filenames.Contains(filename));
            }

            private bool CheckCompleted()
            {
                return m_completedSynchronously || System.Threading.Thread.VolatileRead(ref m_completed) != 0;
            }

            /// <summary>
            /// Same once-only completion as in the single-file result.
            /// </summary>
            private void SetCompleted()
            {
                if (System.Threading.Interlocked.Exchange(ref m_completed, 1) != 0)
                {
                    return;
                }
                m_completedEvent.Set();
                m_cb(this);
            }

            /// <summary>
            /// Executes the ops in list order, then writes the ids and the collected errors
            /// together. If an op throws, the ops after it are not executed, and the catch answers
            /// with that exception's message alone, without the per-file errors.
            /// </summary>
            private void DoRequest(Object x)
            {
                try
                {
                    AttachmentOpsAndErrors attachmentOpsAndErrors = x as AttachmentOpsAndErrors;
                    if (attachmentOpsAndErrors != null)
                    {
                        if(attachmentOpsAndErrors.AttachmentOps != null)
                        {
                            foreach (AttachmentOp attachmentOp in attachmentOpsAndErrors.AttachmentOps)
                            {
                                attachmentOp.Execute();
                            }
                        }
                        WriteResponse(attachmentOpsAndErrors);
                    }
                }
                catch (Exception exc)
                {
                    WriteErrorResponse(GetErrorMessage(exc));
                }
            }
            /// <summary>
            /// Same message chaining as the single-file WriteErrorResponse, but it returns the text
            /// instead of writing it. For any non-null exception the result ends with "\n" and so
            /// is never empty.
            /// </summary>
            private string GetErrorMessage(Exception e)
            {
                string errorMessage;
                try
                {
                    errorMessage = "";
                    while (e != null)
                    {
                        errorMessage += e.Message + "\n";
                        e = e.InnerException;
                    }
                }
                catch (Exception)
                {
                    errorMessage = S._S("unknown error - can't get error message from an exception");
                }
                return errorMessage;
            }
            /// <summary>
            /// Wraps a request-level message as a single ErrorMessage with no FileName; a null or
            /// empty message writes nothing.
            /// </summary>
            private void WriteErrorResponse(string errormessage)
            {
                if (!string.IsNullOrEmpty(errormessage))
                {
                    var errorMessage = new ErrorMessage
                    {
                        Message = errormessage
                    };
                    WriteResponse(new AttachmentOpsAndErrors
                    {
                        Errors = new List<ErrorMessage> { errorMessage }
                    });
                }
            }
            /// <summary>
            /// When there are ops, writes attachmentIds as name/id pairs, plus attachmentId when
            /// there is exactly one op. When there are errors, writes metaData with an exceptions
            /// array of file/message pairs, plus exception when there is exactly one error,
            /// followed by an empty rows array. For example, three files with two stored and one
            /// restricted give two pairs in attachmentIds, no attachmentId, one pair in exceptions,
            /// and exception set to that file's message.
            /// </summary>
            private void WriteResponse(AttachmentOpsAndErrors attachmentOpsAndErrors)
            {
                try
                {
                    m_response.Clear();
                    JsonReadWrite.TextWriterJsonSink sink = new JsonReadWrite.TextWriterJsonSink();
                    sink.Writer = m_response.Output;
                    sink.StartJson();
                    if (attachmentOpsAndErrors.AttachmentOps != null && attachmentOpsAndErrors.AttachmentOps.Any())
                    {
                        sink.StartAttribute("attachmentIds");
                        sink.StartArray();
                        foreach (var attachmentOp in attachmentOpsAndErrors.AttachmentOps)
                        {
                            var attnameid = new KeyValuePair<string, string>(attachmentOp.Name, attachmentOp.ID);
                            sink.PutValue(attnameid);
                        }
                        sink.EndArray();
                        if (attachmentOpsAndErrors.AttachmentOps.Count == 1)
                        {
                            sink.StartAttribute("attachmentId");
                            sink.PutValue(attachmentOpsAndErrors.AttachmentOps[0].ID);
                        }
                    }
                    if (attachmentOpsAndErrors.Errors != null && attachmentOpsAndErrors.Errors.Any())
                    {
                            sink.StartAttribute("metaData");
                            sink.StartObject();
                            sink.StartAttribute("root");
                            sink.PutValue("rows");
                            sink.StartAttribute("fields");
                            sink.StartArray();//[]
                            sink.EndArray();
                            sink.StartAttribute("exceptions");
                            sink.StartArray();
                            foreach (var errorMessage in attachmentOpsAndErrors.Errors)
                            {
                                var fileagNexception = new KeyValuePair<string, string>(errorMessage.FileName, errorMessage.Message);
                                sink.PutValue(fileagNexception);
                            }
                            sink.EndArray();
                            if (attachmentOpsAndErrors.Errors.Count == 1)
                            {
                                sink.StartAttribute("exception");
                                sink.PutValue(attachmentOpsAndErrors.Errors[0].Message);
                            }
                            sink.EndObject();

                            sink.StartAttribute("rows");
                            sink.StartArray();//[]
                            sink.EndArray();
                    }
                    sink.EndJson();
                }
                finally
                {
                    // Completes the request even if writing fails.
                    SetCompleted();
                }
            }
        }

        /// <summary>
        /// FileName stays null for request-level errors built by WriteErrorResponse.
        /// </summary>
        class ErrorMessage
        {
            public string FileName;
            public string Message;
        }

        /// <summary>
        /// State passed from the constructor to DoRequest. AttachmentOps is null for error-only
        /// responses.
        /// </summary>
        class AttachmentOpsAndErrors
        {
            public List<ErrorMessage> Errors;
            public List<AttachmentOp> AttachmentOps;
        }
    }
}
