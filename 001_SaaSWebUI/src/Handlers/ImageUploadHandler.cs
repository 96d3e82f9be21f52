/*
 * Implements an asynchronous ASP.NET handler. BeginProcessRequest sets a text/plain response and
 * creates an ImageUploadHandlerResult, whose constructor queues PerformInsert on the thread pool
 * with a cloned HttpContext and the completion callback. The result reports completion through the
 * completedSynchronously flag or the volatile completed counter, and it exposes an AutoResetEvent
 * as its wait handle, which EndProcessRequest closes. The ImageManagerUseDB app setting is read
 * once in the static constructor. The synchronous ProcessRequest is not supported.
 */
using System;
using System.Threading;
using System.Web;
using ServiceManager.Shared;
using HEAT.ImageManager;
using System.Web.Services;
using System.Text;
using ServiceManager.Logging;
using JsonReadWrite;

namespace SaaS.WebUI.handlers
{
    /// <summary>
    /// Summary description for ImageUploadHandler
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]
    public partial class ImageUploadHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Shared by all requests. It stays true when the setting is absent or is not a valid bool.
        /// </summary>
        private static bool imageManagerUseDB = true;

        static ImageUploadHandler()
        {
            bool isDB;
            if (bool.TryParse(
                System.Web.Configuration.WebConfigurationManager.AppSettings["ImageManagerUseDB"],
                out isDB))
                imageManagerUseDB = isDB;
        }

        /// <summary>
        /// Begins asynchronous execution.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cb"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object extraData)
        {
            context.Response.ContentType = "text/plain";
            return new ImageUploadHandlerResult(context, cb, extraData);
        }

        /// <summary>
        /// Ends asynchronous execution.
        /// </summary>
        /// <param name="asyncResult"></param>
        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            // Releases the AutoResetEvent behind this result, so it must not be waited on
            // afterwards.
            asyncResult.AsyncWaitHandle.Close();
        }

        /// <summary>
        /// should not be called
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            // ASP.NET drives an IHttpAsyncHandler through Begin/EndProcessRequest, so this
            // synchronous entry point only throws.
            throw new NotSupportedException();
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        private partial class ImageUploadHandlerResult : IAsyncResult
        {
            /// <summary>
            /// Created unsignaled and returned as the AsyncWaitHandle.
            /// </summary>
            private readonly AutoResetEvent completedEvent;
            private readonly object asyncState;
            private bool completedSynchronously;
            private int completed;

            public ImageUploadHandlerResult(HttpContext httpContext, AsyncCallback cb, object extraData)
            {
                asyncState = extraData;
                completedEvent = new AutoResetEvent(false);
                // The context is cloned before the work is queued onto a pool thread. The state
                // array puts the cloned context first and the callback second.
                ThreadPool.QueueUserWorkItem(PerformInsert, new object[] { AppServer.Common.HttpContextExtended.Clone(httpContext), cb });
            }

            #region Json response helpers

            /// <summary>
            /// Joins the messages of the exception and each inner exception, one per line ("Upload
            /// failed", then "Disk full" on the next line). After clearing any earlier output, it
            /// writes them as metaData.exception in a JSON shape with empty fields and rows arrays.
            /// </summary>
            private static void WriteErrorResponse(Exception ex, HttpResponse response)
            {
                StringBuilder sb = new StringBuilder();
                while (ex != null)
                {
                    if (sb.Length > 0)
                        sb.AppendLine();
                    sb.Append(ex.Message);
                    ex = ex.InnerException;
                }

                response.Clear();
                TextWriterJsonSink sink = new TextWriterJsonSink();
                sink.Writer = response.Output;

                sink.StartJson();
                sink.StartAttribute("metaData");
                sink.StartObject();
                sink.StartAttribute("root");
                sink.PutValue("rows");
                sink.StartAttribute("fields");
                sink.StartArray();
                sink.EndArray();
                sink.StartAttribute("exception");
                sink.PutValue(sb.ToString());
                sink.EndObject();
                sink.StartAttribute("rows");
                sink.StartArray();
                sink.EndArray();
                sink.EndJson();
            }
            #endregion

            private bool CheckCompleted()
            {
                // VolatileRead makes a value written on the worker thread visible to the polling
                // thread. Any non-zero value counts as completed.
                return completedSynchronously || Thread.VolatileRead(ref completed) != 0;
            }

            object IAsyncResult.AsyncState
            {
                get { return asyncState; }
            }

            System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get { return completedEvent; }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get { return completedSynchronously; }
            }

            bool IAsyncResult.IsCompleted
            {
                get { return CheckCompleted(); }
            }
        }
    }
}
