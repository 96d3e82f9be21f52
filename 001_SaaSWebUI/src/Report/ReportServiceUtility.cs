/*
 * Exposes one script-callable web service method that runs ReportHelper.UpdateScheduleDST with the
 * caller's session context and reports the outcome as a GenericResult, turning any exception into
 * an error result.
 */
using System;
using System.Web.Script.Serialization;
using System.Net.Mail;
using System.Web.UI;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer;
using Logging.Counters;
using Microsoft.AspNetCore.Http;

using ServiceManager.Telemetry;
using ServiceManager.Telemetry.PerformanceTracker;
using ServiceManager.Configuration.Client;
using ServiceManager.Configuration.Client.MailSettings;
using ServiceManager.Configuration.Client.ReportSettings;
using ServiceManager.Configuration.Client.ServerSettings;
using ServiceManager.Logging;
using ServiceManager.Reporting.Data;
using ServiceManager.Server.Environment;
using Uno.Authentication;
using Uno.Authentication.Common;
using Uno.Configuration;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Report
{
    [ScriptService]
    public class ReportServiceUtility : AdminUiWebService
    {
        public ReportServiceUtility() { }
        public ReportServiceUtility(HttpContext httpContext) : base(httpContext){ }

        /// <summary>
        /// Session state is disabled for this call, so it works only from the SessionContext
        /// supplied by the base service.
        /// </summary>
        [WebMethod(EnableSession = false)]
        public GenericResult UpdateScheduleDST()
        {
            try
            {
                ReportHelper.UpdateScheduleDST(this.SessionContext);
            }
            catch (Exception ex)
            {
                // A failure becomes an ErrorResult with Code -1 and the exception message. The
                // stack trace is added only when an HTTP context exists and debugging is enabled;
                // otherwise Data is an empty array.
                return new Services.ErrorResult { Code = -1, Data = (this.Context != null && this.Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[0], ErrorMessage = ex.Message };
            }

            // Success is reported as Code 0 with an empty Data array.
            return new Services.GenericResult { Code = 0, Data = new object[0] };
        }
    }
}
