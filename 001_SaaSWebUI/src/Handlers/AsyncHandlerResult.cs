/*
 * Runs an asynchronous HTTP handler request as an IAsyncResult: AsyncHandlerResult calls Init of
 * an AsyncHandlerResultImpl subclass on the calling thread, then queues its DoRequest on a
 * thread-pool thread. The constructor hands itself to the implementation through SetRefToBase, so
 * the implementation finishes the request by calling SetCompleted or WriteErrorResponse back on
 * it. Completion sets the wait handle and invokes the ASP.NET callback at most once. Exceptions
 * from either phase become an error response, or a bare completion when the implementation hides
 * them.
 */
using System;
using System.Threading;
using System.Web;
using DataLayer;

namespace SaaS.WebUI.Handlers
{
    public abstract class AsyncHandlerResultImpl
    {
        AsyncHandlerResult m_asyncHandlerResult;

        public abstract void Init(HttpContext httpContext, ISessionContext context);
        /// <summary>
        /// On success DoRequest must call SetCompleted itself, because the wrapper only completes
        /// on the error path; without that call the callback never runs.
        /// </summary>
        public abstract void DoRequest(HttpResponse response, ISessionContext context);

        public void SetRefToBase(AsyncHandlerResult asyncHandlerResult)
        {
            m_asyncHandlerResult = asyncHandlerResult;
        }

        protected void SetCompleted()
        {
            m_asyncHandlerResult.SetCompleted();
        }

        protected void WriteErrorResponse(string message)
        {
            m_asyncHandlerResult.WriteErrorResponse(message);
        }

        /// <summary>
        /// Returning false sends exception messages to WriteErrorResponse(HttpResponse, string);
        /// with the default true, a failure only completes the request.
        /// </summary>
        public virtual bool HideExceptionWhenError()
        {
            return true;
        }

        /// <summary>
        /// The default writes nothing, and the caller completes the request afterwards whether or
        /// not an override throws.
        /// </summary>
        public virtual void WriteErrorResponse(HttpResponse response, String message)
        {

        }
    }

    public class AsyncHandlerResult : IAsyncResult
    {
        AsyncHandlerResultImpl m_impl;
        object m_asyncState;
        AutoResetEvent m_completedEvent;
        int m_completed;
        protected bool m_completedSynchronously;
        AsyncCallback m_cb;
        protected HttpResponse m_response;

        object IAsyncResult.AsyncState
        {
            get { return m_asyncState; }
        }

        WaitHandle IAsyncResult.AsyncWaitHandle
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

        public AsyncHandlerResult(AsyncHandlerResultImpl impl, HttpContext httpContext, AsyncCallback cb, object asyncState)
        {
            m_impl = impl;
            m_impl.SetRefToBase(this);
            m_asyncState = asyncState;
            m_completedEvent = new AutoResetEvent(false);
            m_completedSynchronously = false;
            m_cb = cb;

            m_response = httpContext.Response;
            try
            {
                var context = new SessionContext(Context.ContextConverter.Convert(HttpContext.Current));
                // Init runs before any work is queued; if it or the queueing throws, the request
                // is marked as completed synchronously and the callback fires from inside this
                // constructor.
                m_impl.Init(httpContext, context);
                ThreadPool.QueueUserWorkItem(DoRequest, context);
            }
            catch (Exception e)
            {
                m_completedSynchronously = true;
                WriteErrorResponse(e);
            }
        }

        private bool CheckCompleted()
        {
            return m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0;
        }

        public void SetCompleted()
        {
            // Exchange makes completion one-shot, so a second call returns without setting the
            // event or calling the callback again.
            if (Interlocked.Exchange(ref m_completed, 1) != 0)
            {
                return;
            }
            m_completedEvent.Set();
            m_cb(this);
        }

        private void DoRequest(object x)
        {
            try
            {
                m_impl.DoRequest(m_response, (ISessionContext)x);
            }
            catch (Exception e)
            {
                WriteErrorResponse(e);
            }
        }

        public void WriteErrorResponse(Exception e)
        {
            try
            {
                string message = string.Empty;

                // Collects the whole inner-exception chain, one message per line; an outer "A"
                // wrapping "B" gives "A\nB\n".
                for (; e != null; e = e.InnerException)
                {
                    message += e.Message + "\n";
                }

                if (!m_impl.HideExceptionWhenError())
                {
                    WriteErrorResponse(message);
                }
                else
                {
                    SetCompleted();
                }
            }
            catch (Exception) { }
        }

        public void WriteErrorResponse(string message)
        {
            try
            {
                m_impl.WriteErrorResponse(m_response, message);
            }
            finally
            {
                SetCompleted();
            }
        }
    }
}
