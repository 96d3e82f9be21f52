/*
 * Sends single sign-on log entries through one shared LogAccess instance, tagging each with a
 * logging context built from the application id. The overloads differ in the error code they
 * choose and in whether an exception is attached.
 */
#region Using Directives

using System;
using SaaS.Exceptions;
using ServiceManager.Logging;


#endregion

namespace DataLayer.Security.Sso
{
    public static class SsoErrorLog
    {
        public static void LogDebug(string appId, string format, params object[] args)
        {
            // Format is applied only when args are given, so a message with literal braces and no
            // args is logged unchanged.
            _logger.LogDebug(string.Format("{0}", ErrorCode.TraceDebug), SubSystemID.NotAvail, GetLoggingContext(appId),
                             args.Length > 0 ? string.Format(format, args) : format, null);
        }

        public static void ErrorFormat(string appId, string errorCode, string format, params object[] args)
        {
            _logger.LogError(errorCode, SubSystemID.NotAvail, GetLoggingContext(appId),
                             args.Length > 0 ? string.Format(format, args) : format, null);
        }

        public static void ErrorFormat(string appId, Exception ex, string format, params object[] args)
        {
            // Routes to Error so that the choice of error code depends on whether ex is null.
            Error(appId, args.Length > 0 ? string.Format(format, args) : format, ex);
        }

        public static void Error(string appId, string message, Exception ex)
        {
            var loggingContext = GetLoggingContext(appId);

            // With an exception the entry uses DAT-LYR-001501 and carries it; without one,
            // DAT-LYR-001502 logs only the message.
            if (ex != null)
            {
                _logger.LogError("DAT-LYR-001501", SubSystemID.NotAvail, loggingContext,
                                 ex.SetTargetSite(1), message, null);
                return;
            }

            _logger.LogError("DAT-LYR-001502", SubSystemID.NotAvail, loggingContext, message, null);
        }

        public static void Error(string appId, Exception ex)
        {
            _logger.LogError("DAT-LYR-001503", SubSystemID.NotAvail, GetLoggingContext(appId),
                             ex.SetTargetSite(1), null, null);
        }

        private static LoggingContext GetLoggingContext(string appId)
        {
            // A null or empty appId yields a context built from empty strings.
            return string.IsNullOrEmpty(appId)
                ? LoggingContext.FromParameters(string.Empty, string.Empty, string.Empty, null)
                : new LoggingContext(appId);
        }

        private static readonly LogAccess _logger = new LogAccess();
    }
}
