/*
 * Prepares application exceptions for logging and for display in the web UI, using the current
 * HTTP request for context. One HandleException overload works on the exception object: it wraps
 * exceptions that are not ready for the UI, skips those already logged, logs some session endings
 * at info level and logs the rest as errors. The other works on ExceptionData sent to the client:
 * it logs once, records the log entry id in the server log and rebuilds a client-safe
 * SaasExceptionData. Detailed messages appear only for local requests or when the
 * DisplayInternalExceptionMessage setting is true.
 */
using DataLayer.Security;
using SaaS.Exceptions;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using System;
using System.Configuration;
using System.Web;

namespace SaaS.WebUI.Exceptions
{
    public class UserInterfaceExceptionHandlerStrategy : IExceptionHandlerStrategy
    {
        private static readonly LogAccess _logger = new LogAccess();
        private readonly HttpContext _httpContext;

        public UserInterfaceExceptionHandlerStrategy(HttpContext context)
        {
            _httpContext = context;
        }

        public void HandleException(ref Exception ex)
        {
            // The SaaS exception may be the thrown exception itself or its direct InnerException;
            // deeper nesting is not searched.
            var appEx = (ex as ExceptionBase) ?? ex.InnerException as ExceptionBase;
            var httpContext = ContextConverter.Convert(_httpContext);

            if (appEx != null)
            {
                // Because ex is passed by ref, the caller receives the wrapper, and the wrapper is
                // what gets logged below.
                if (!appEx.IsUIReady)
                {
                    // wrap SAAS exceptions with preprepared messages and rethrow
                    ex = new UnhandledSaaSException(S._S("Unhandled exception: {0}", ex.Message), ex);
                }

                // Already-logged exceptions return before any logging so the same failure is not
                // written twice.
                if (appEx.IsLogged)
                {
                    return;
                }
                else
                {
                    if (appEx is ValidateSessionException)
                    {
                        var vsEx = appEx as ValidateSessionException;
                        // These four reasons are normal session endings, so they are logged as
                        // info and returned from, skipping the error entry below.
                        if (vsEx.ExceptionReason == AuthenticationStatus.SessionExpired ||    // Session is logged out for security
                            vsEx.ExceptionReason == AuthenticationStatus.LockedUser ||        // the account is locked, graceful logout
                            vsEx.ExceptionReason == AuthenticationStatus.LockedOut ||
                            vsEx.ExceptionReason == AuthenticationStatus.UnLicensedUser)
                        {
                            _logger.LogInfo(SubSystemID.AuthenticationManagment, LoggingContext.FromHttpContext(httpContext), ex);
                            return;
                        }
                    }
                }
            }
            else
            {
                // Exceptions with no SaaS exception at either level are replaced by a generic
                // system exception that keeps the original as its inner exception.
                ex = new UnhandledSystemException(S._S("Unhandled system exception. See exception details in the application log."), ex);
            }
            _logger.LogError(SubSystemID.AuthenticationManagment, LoggingContext.FromHttpContext(httpContext), ex);
        }

        public void HandleException(ref ExceptionData exData)
        {
            // Stays null unless something is logged or reused here; the response log line at the
            // end is written only when it is set.
            string logEntryId = null;
            var httpContext = ContextConverter.Convert(_httpContext);
            var rootUrl = UrlResolver.GetClientRequestUrl(httpContext.Request);

            if (exData is SaasExceptionData)
            {
                var saasExData = (SaasExceptionData)exData;

                // log the message using inner message (which contains details, if any)
                if (!saasExData.IsLogged)
                {
                    // A message not ending in a period gets the request method and URL appended,
                    // e.g. "Timeout" becomes "Timeout. POST:" followed by the URL; one ending in a
                    // period only gets a trailing space.
                    saasExData.InternalMessage += saasExData.InternalMessage.EndsWith(".") == false ?
                        ". " + _httpContext.Request.HttpMethod + ":" + rootUrl : " ";
                    logEntryId = _logger.LogError(SubSystemID.AuthenticationManagment, LoggingContext.FromHttpContext(httpContext),
                            new Exception(saasExData.InternalMessage));
                    saasExData.IsLogged = true;
                }
                else
                {
                    // An entry logged earlier keeps its id, so the response log still points at
                    // that entry.
                    logEntryId = saasExData.LogEntryId;
                }

                // replace the message if not ready for the UI 
                if (!saasExData.IsUIReady)
                {
                    saasExData.IsUIReady = true;
                    // The flag is set before the message is replaced, so a second pass leaves the
                    // message alone; the internal message is HTML-encoded because it is shown in a
                    // page.
                    exData.Message = this.DisplayInternalExceptionMessage() || _httpContext.Request.IsLocal ?
                        // allow detailed display when configured or when it is local request
                        S._S("Unhandled exception: {0}", HttpUtility.HtmlEncode(saasExData.InternalMessage)) :
                        S._S("Unhandled exception.");
                }
            }
            else
            {
                // gather info for non-saas exceptions
                exData.Message += exData.Message.EndsWith(".") == false ?
                    ". " + _httpContext.Request.HttpMethod + ":" + rootUrl : " ";
                // Non-SaaS data has no IsLogged flag, so it is logged every time it reaches here.
                logEntryId = _logger.LogError(SubSystemID.AuthenticationManagment, LoggingContext.FromHttpContext(httpContext),
                        new Exception(exData.Message));

                // Errors from the form validation list service are reduced to a fixed "Invalid
                // input" message with no details.
                if (rootUrl != null && rootUrl.ToString().EndsWith("Services/FormService.asmx/GetFormValidationListData"))
                {
                    exData = new SaasExceptionData
                    {
                        Message = "Invalid input",
                        Timestamp = DateTime.UtcNow,
                        ErrorCode = typeof(UnhandledSystemException).Name,
                        IsLogged = true,
                        IsUIReady = true,
                        ExceptionType = "UnhandledSystemException",
                        LogEntryId = logEntryId,
                    };
                }
                else
                {
                    // Webhook callers get the message without the "Unhandled system exception: "
                    // prefix.
                    var isWebhook = rootUrl != null && RestAPI.Helpers.RestAPIExtensions.IsWebhookUrl(rootUrl.ToString());
                    var messagePrefix = isWebhook ? string.Empty : "Unhandled system exception: ";
                    // Empty types and framework types starting with "System." are kept whole;
                    // others keep only the last segment, e.g. "DataLayer.Foo.BarException" gives
                    // ErrorCode "UnhandledSystemException-BarException", and a name with no dot is
                    // kept whole since LastIndexOf returns -1.
                    var errorCode = String.IsNullOrEmpty(exData.ExceptionType) || exData.ExceptionType.StartsWith("System.")
                           ? exData.ExceptionType
                           : exData.ExceptionType.Substring(exData.ExceptionType.LastIndexOf('.') + 1);
                    var systemExData = new SaasExceptionData
                    {
                        Message = this.DisplayInternalExceptionMessage() || this._httpContext.Request.IsLocal
                            ? S._S("{0}{1}", messagePrefix, HttpUtility.HtmlEncode(exData.Message)) : S._S("Unhandled system exception."),
                        Timestamp = DateTime.UtcNow,
                        ErrorCode = typeof(UnhandledSystemException).Name + "-" + errorCode,
                        IsLogged = true,
                        IsUIReady = true,
                        ExceptionType = exData.ExceptionType,
                        LogEntryId = logEntryId,
                    };
                    // exData and systemExData now refer to the same object, so the webhook changes
                    // below apply to what the caller receives.
                    exData = systemExData;
                    if (isWebhook)
                    {
                        // Webhooks get the payload subsystem name as the error code and an empty
                        // exception type in place of the system code.
                        systemExData.ErrorCode = SubSystemID.RestAPIModulePayload.ToString();
                        exData.ExceptionType = string.Empty;
                    }
                }
            }

            if (logEntryId != null)
            {
                // Writes the id into the web server's request log so the response can be matched
                // to the application log entry.
                _httpContext.Response.AppendToLog("LogEntryId=" + logEntryId);
            }

            // do not pass stack trace and failures to the UI
            var saasEx = exData as SaasExceptionData;
            // Every branch above leaves exData as a SaasExceptionData, so for remote requests the
            // stack trace and internal message are always cleared.
            if (!_httpContext.Request.IsLocal && saasEx != null)
            {
                saasEx.StackTrace = null;
                saasEx.InternalMessage = null;
            }
        }

        /// <summary>
        /// Returns true only when the app setting exists and parses as a boolean true,
        /// case-insensitively; a missing setting or a value like "yes" gives false.
        /// </summary>
        private bool DisplayInternalExceptionMessage()
        {
            bool result;
            return (ConfigurationManager.AppSettings["DisplayInternalExceptionMessage"] != null &&
                bool.TryParse(ConfigurationManager.AppSettings["DisplayInternalExceptionMessage"], out result) &&
                result);
        }
    }
}
