/*
 * Stores one uploaded file as a row in Frs_data_blobs and answers with JSON. BeginProcessRequest
 * returns a private IAsyncResult whose constructor queues the work on the thread pool with a clone
 * of the HttpContext. The worker reads the first posted file, inserts it under a new RecId and
 * writes back the file name and that RecId, while any failure is written as a JSON error object.
 * Both outcomes end in SetCompleted, which signals the wait handle and calls the ASP.NET callback
 * at most once; EndProcessRequest then closes the handle.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using JsonReadWrite;
using DataLayer;
using AppServer.Common;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers
{
    public class UploadEmailAttachmentHandler : IHttpAsyncHandler, IHttpHandler, IRequiresSessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
        {
            httpContext.Response.ContentType = "text/plain";
            return new UploadEmailAttachmentDataHandlerResult(httpContext, cb, asyncState);
        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.Close();
        }

        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        private class UploadEmailAttachmentDataHandlerResult : IAsyncResult
        {
            private object m_asyncState;
            private AutoResetEvent m_completedEvent;
            private bool m_completedSynchronously;
            private int m_completed;
            private AsyncCallback m_cb;
            private SessionContext m_ctx;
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

            public UploadEmailAttachmentDataHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
            {
                m_asyncState = asyncState;
                m_completedEvent = new AutoResetEvent(false);
                m_completedSynchronously = false;
                m_cb = cb;
                m_response = httpContext.Response;
                try
                {
                    // The worker receives the value from httpContext.Clone(), not the live
                    // context; if queueing throws, the request completes synchronously with an
                    // error response and the callback runs inside the constructor.
                    ThreadPool.QueueUserWorkItem(DoRequest, httpContext.Clone());
                }
                catch (Exception ex)
                {
                    m_completedSynchronously = true;
                    WriteErrorResponse(ex);
                }
            }

            private bool CheckCompleted()
            {
                return m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0;
            }

            private void SetCompleted()
            {
                // Interlocked.Exchange makes completion one-shot across the worker and the error
                // paths.
                if (Interlocked.Exchange(ref m_completed, 1) != 0)
                {
                    return;
                }
                m_completedEvent.Set();
                m_cb(this);
            }

            private void DoRequest(object x)
            {
                // If the clone is not an HttpContextExtended, context is null and its first use
                // throws inside the try, which becomes an error response.
                var context = x as HttpContextExtended;

                try
                {
                    string fileName;
                    string blobRecId;

                    {
                        // Only the first posted file is stored; with no files the indexer throws
                        // and the client gets the error JSON.
                        HttpPostedFile file = context.Request.Files[0];
                        // Path.GetFileName keeps only the last segment when a browser sends a full
                        // client path.
                        fileName = Path.GetFileName(file.FileName);

                        var ctx = context.SessionContext;
                        blobRecId = ODB.NewGuid(ctx.ApplicationID());

                        // The whole file is read into memory before the insert.
                        byte[] blobData = AttachmentsController.ReadToEnd(file.InputStream);

                        // The connection is disposed after the single insert, whether or not
                        // Execute throws.
                        using (Connection conn = new Connection(ctx))
                        {
                            var insert = new Insert();
                            insert.Connection = conn;
                            insert.SetTable("Frs_data_blobs");
                            insert.SetValue("RecId", blobRecId);
                            insert.SetValue("BlobData", blobData);
                            insert.SetValue("BlobName", fileName);
                            insert.SetValue("CreatedBy", ctx.LoginID());
                            insert.SetValue("CreatedDateTime", System.DateTime.Now);
                            insert.Execute();
                        }
                    }

                    WriteBlobRecIdResponse(fileName, blobRecId);
                }
                catch (Exception ex)
                {
                    WriteErrorResponse(ex);
                }
            }

            private void WriteErrorResponse(Exception e)
            {
                try
                {
                    string message = "";

                    // Joins every message of the inner-exception chain, one per line.
                    for (; e != null; e = e.InnerException)
                    {
                        message += e.Message + "\n";
                    }

                    WriteErrorResponse(message);
                }
                catch (Exception)
                {
                    // Fallback text for when building or writing the first message fails.
                    WriteErrorResponse(S._S("unknown error - can't get error message from an exception"));
                }
            }

            private void WriteErrorResponse(string message)
            {
                try
                {
                    // Clear discards anything already buffered, so the JSON error is the whole
                    // body.
                    m_response.Clear();
                    TextWriterJsonSink writer = new TextWriterJsonSink();
                    writer.Writer = m_response.Output;
                    writer.StartJson();
                    // Mimics grid-data metadata: root "rows", an empty fields array and the
                    // message under exception, followed by an empty rows array.
                    writer.StartAttribute("metaData");
                    writer.StartObject();
                    writer.StartAttribute("root");
                    writer.PutValue("rows");
                    writer.StartAttribute("fields");
                    writer.StartArray();
                    writer.EndArray();
                    writer.StartAttribute("exception");
                    writer.PutValue(message);
                    writer.EndObject();
                    writer.StartAttribute("rows");
                    writer.StartArray();
                    writer.EndArray();
                    writer.EndJson();
                }   
                finally
                {
                    // Completion is signalled even if writing the JSON throws.
                    SetCompleted();
                }
            }

            private void WriteBlobRecIdResponse(string fileName, string blobRecId)
            {
                try
                {
                    m_response.Clear();
                    TextWriterJsonSink writer = new TextWriterJsonSink();
                    writer.Writer = m_response.Output;
                    writer.StartJson();
                    writer.StartAttribute("fileName");
                    // The file name is lower-cased in the reply but stored with its original case.
                    writer.PutValue(fileName.ToLower());
                    writer.StartAttribute("blobRecId");
                    writer.PutValue(blobRecId);
                    writer.EndJson();
                }
                catch (Exception e)
                {
                    // A failed write falls back to the error response, which completes the request
                    // itself; return skips the second SetCompleted.
                    WriteErrorResponse(e);
                    return;
                }
                SetCompleted();
            }
        }
    }
}
