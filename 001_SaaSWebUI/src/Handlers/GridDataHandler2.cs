using System;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using DataLayer;
using ServiceManager.Logging;
using SaaS.WebUI.Context;
using SaaS.WebUI.LogHelper;
using Logging.Counters;
using SaaS.Shared.Extensions;

using SaaS.WebUI.Services;

namespace SaaS.WebUI.Handlers
{
    public class GridDataHandler2 : IHttpAsyncHandler, IHttpHandler, IRequiresSessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback asyncCallback, object asyncState)
        {
            var context = ContextConverter.Convert(httpContext);
            var sessionContext = new SessionContext(context);

            // since we are using the custom IHttpAsyncHandler (combining old Http Handler and Task await APM pattern)
            // we use 'asyncState' object to the count the timing of the Task task execution end-to-end including HTTP
            // serialization. Further log analysis will reveal that the Stopwatch is non-zero only for the APM-converted
            // Task task, indeed.
            asyncState = new LogHelperBlockTimer(sessionContext, "GridDataHandler.GetRowsAsync");

            var gridParams = new GridParams(context.Request.Form, sessionContext);

            RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.GridDataHandler2, gridParams.GridDefName);
            httpContext.Response.ContentType = "text/plain";

            return GridData2.GetRowsAsync(context, sessionContext).ToApm(asyncCallback, asyncState);

        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {

            if (asyncResult is Task task && task.IsFaulted && task.Exception != null)
            {
                throw task.Exception.InnerException;
            }

            if (asyncResult is Task asyncTask &&
                asyncTask.AsyncState != null &&
                asyncTask.AsyncState is LogHelperBlockTimer myStopwatch &&
                myStopwatch.BlockMS > 10000)
            {
                myStopwatch.EndTimingAndWriteLog(LogLevel.DEBUG);
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
