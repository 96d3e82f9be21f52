/*
 * Writes log4net entries keyed by subsystem. Every overload maps its arguments onto one central
 * Write. Write picks the logger, drops the call when the level is disabled, and otherwise builds
 * one bracketed line and returns a fresh entry id. Loggers are named ServiceManager. plus the
 * subsystem name and cached in a concurrent map, while SubSystemID.UNKNOWN goes to the logger of
 * this class. Further members report a subsystem's effective level, write rule traces to
 * ServiceManager.RuleTrace, flush buffering appenders and reopen file appenders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using log4net;
using log4net.Core;
using ServiceManager.Telemetry.Contract;

namespace ServiceManager.Logging
{
    public class LogAccess : ISMLogger
    {
        public const string SystemLoggingAppName = "SystemLog";
        public const int maintenance = 2;
        /// <summary>
        /// Subsystem logger names join this prefix and the enum member, so SubSystemID.DATALAYER
        /// uses ServiceManager.DATALAYER and log4net configuration can set a level per subsystem.
        /// </summary>
        private const string LoggerPrefix = "ServiceManager.";
        /// <summary>
        /// Resolves to ServiceManager.RuleTrace; both rule trace members look the logger up by this
        /// name on each call.
        /// </summary>
        private const string RuleTraceLoggerName = LoggerPrefix + "RuleTrace";

        /// <summary>
        /// GetOrAdd may run its factory twice under contention, but log4net returns the same logger
        /// for a given name, so entries stay consistent.
        /// </summary>
        private static readonly ConcurrentDictionary<SubSystemID, ILog> Loggers = new ConcurrentDictionary<SubSystemID, ILog>();
        /// <summary>
        /// Named after this class; Write uses it for SubSystemID.UNKNOWN instead of a prefixed
        /// subsystem logger.
        /// </summary>
        private static readonly ILog DefaultLog = LogManager.GetLogger(typeof(LogAccess));

        /// <summary>
        /// Static, so a change applies to every instance; it fills the second bracket of each entry
        /// and is WebUI by default.
        /// </summary>
        public static string LoggingServiceName { get; set; } = "WebUI";

        public ITelemetryLogger TelemetryInstance { get; set; }

        /// <summary>
        /// Each level has the same overload set: a string code, an ErrorCode via ToString, no code,
        /// an ErrorCode via CodeText, and message only under SubSystemID.UNKNOWN with no context.
        /// Info, Warn, Error and Fatal repeat the pattern at their own level.
        /// </summary>
        public string LogDebug(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Debug, errorCode, subSystemID, loggingContext, exception, message, clientAddress);
        }

        /// <summary>
        /// Goes through the Write that sorts data by type, so a string passed here is printed as a
        /// client address.
        /// </summary>
        public string LogDebug(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Debug, errorCode, subSystemID, loggingContext, message, data);
        }

        /// <summary>
        /// ToString keeps ErrorCode.none and prints [none], whereas the overload taking the code
        /// after the message drops it.
        /// </summary>
        public string LogDebug(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Debug, errorCode.ToString(), subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogDebug(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Debug, errorCode.ToString(), subSystemID, loggingContext, message, data);
        }

        /// <summary>
        /// With no code the entry has no code bracket; the message follows the context, or the
        /// exception's message when the message is empty.
        /// </summary>
        public string LogDebug(SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Debug, null, subSystemID, loggingContext, exception, message, clientAddress);
        }

        /// <summary>
        /// A plain message with no exception; the optional string is written as the client address.
        /// </summary>
        public string LogDebug(SubSystemID subSystemID, LoggingContext loggingContext, string message, string clientAddress = null)
        {
            return Write(Level.Debug, null, subSystemID, loggingContext, null, message, clientAddress);
        }

        /// <summary>
        /// CodeText turns ErrorCode.none into null, so no code bracket is written.
        /// </summary>
        public string LogDebug(SubSystemID subSystemID, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientAddress = null)
        {
            return Write(Level.Debug, CodeText(errorCode), subSystemID, loggingContext, null, message, clientAddress);
        }

        /// <summary>
        /// Goes to DefaultLog with an empty LoggingContext, so only the level configured for this
        /// class applies.
        /// </summary>
        public string LogDebug(string message, Exception exception = null)
        {
            return Write(Level.Debug, null, SubSystemID.UNKNOWN, null, exception, message, null);
        }

        /// <summary>
        /// Same overload set as the debug methods, written at Info.
        /// </summary>
        public string LogInfo(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Info, errorCode, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogInfo(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Info, errorCode, subSystemID, loggingContext, message, data);
        }

        public string LogInfo(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Info, errorCode.ToString(), subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogInfo(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Info, errorCode.ToString(), subSystemID, loggingContext, message, data);
        }

        public string LogInfo(SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Info, null, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogInfo(SubSystemID subSystemID, LoggingContext loggingContext, string message, string clientAddress = null)
        {
            return Write(Level.Info, null, subSystemID, loggingContext, null, message, clientAddress);
        }

        public string LogInfo(SubSystemID subSystemID, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientAddress = null)
        {
            return Write(Level.Info, CodeText(errorCode), subSystemID, loggingContext, null, message, clientAddress);
        }

        public string LogInfo(string message, Exception exception = null)
        {
            return Write(Level.Info, null, SubSystemID.UNKNOWN, null, exception, message, null);
        }

        /// <summary>
        /// Same overload set at Warn; whether anything is written depends on the subsystem logger's
        /// threshold.
        /// </summary>
        public string LogWarn(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Warn, errorCode, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogWarn(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Warn, errorCode, subSystemID, loggingContext, message, data);
        }

        public string LogWarn(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Warn, errorCode.ToString(), subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogWarn(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Warn, errorCode.ToString(), subSystemID, loggingContext, message, data);
        }

        public string LogWarn(SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Warn, null, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogWarn(SubSystemID subSystemID, LoggingContext loggingContext, string message, string clientAddress = null)
        {
            return Write(Level.Warn, null, subSystemID, loggingContext, null, message, clientAddress);
        }

        public string LogWarn(SubSystemID subSystemID, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientAddress = null)
        {
            return Write(Level.Warn, CodeText(errorCode), subSystemID, loggingContext, null, message, clientAddress);
        }

        /// <summary>
        /// Uses DefaultLog, so the subsystem bracket shows UNKNOWN.
        /// </summary>
        public string LogWarn(string message, Exception exception = null)
        {
            return Write(Level.Warn, null, SubSystemID.UNKNOWN, null, exception, message, null);
        }

        /// <summary>
        /// Error overloads; the exception is passed to log4net together with the text, so appenders
        /// can render its stack trace.
        /// </summary>
        public string LogError(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Error, errorCode, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogError(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Error, errorCode, subSystemID, loggingContext, message, data);
        }

        public string LogError(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Error, errorCode.ToString(), subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogError(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Error, errorCode.ToString(), subSystemID, loggingContext, message, data);
        }

        public string LogError(SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Error, null, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogError(SubSystemID subSystemID, LoggingContext loggingContext, string message, string clientAddress = null)
        {
            return Write(Level.Error, null, subSystemID, loggingContext, null, message, clientAddress);
        }

        public string LogError(SubSystemID subSystemID, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientAddress = null)
        {
            return Write(Level.Error, CodeText(errorCode), subSystemID, loggingContext, null, message, clientAddress);
        }

        public string LogError(string message, Exception exception = null)
        {
            return Write(Level.Error, null, SubSystemID.UNKNOWN, null, exception, message, null);
        }

        /// <summary>
        /// Fatal overloads; when there is no message but there is an exception, the exception's
        /// message becomes the text.
        /// </summary>
        public string LogFatal(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Fatal, errorCode, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogFatal(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Fatal, errorCode, subSystemID, loggingContext, message, data);
        }

        public string LogFatal(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Fatal, errorCode.ToString(), subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogFatal(ErrorCode errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null)
        {
            return Write(Level.Fatal, errorCode.ToString(), subSystemID, loggingContext, message, data);
        }

        public string LogFatal(SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null)
        {
            return Write(Level.Fatal, null, subSystemID, loggingContext, exception, message, clientAddress);
        }

        public string LogFatal(SubSystemID subSystemID, LoggingContext loggingContext, string message, string clientAddress = null)
        {
            return Write(Level.Fatal, null, subSystemID, loggingContext, null, message, clientAddress);
        }

        public string LogFatal(SubSystemID subSystemID, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientAddress = null)
        {
            return Write(Level.Fatal, CodeText(errorCode), subSystemID, loggingContext, null, message, clientAddress);
        }

        /// <summary>
        /// Every {ErrorCode} in the template is replaced by the enum name, so SM-{ErrorCode} with
        /// ErrorCode.none gives SM-none. An empty template gives just the name, and a template
        /// without the placeholder is used unchanged.
        /// </summary>
        public string LogDebug(string messageTemplate, ErrorCode errorCode, LoggingContext loggingContext, string message)
        {
            string code = string.IsNullOrEmpty(messageTemplate) ? errorCode.ToString() : messageTemplate.Replace("{ErrorCode}", errorCode.ToString());
            return Write(Level.Debug, code, SubSystemID.UNKNOWN, loggingContext, null, message, null);
        }

        /// <summary>
        /// Info entry under DefaultLog with an empty logging context; ErrorCodes.APPSRV gives the
        /// bracket [APPSRV].
        /// </summary>
        public string LogInformation(ErrorCodes errorCode, string message)
        {
            return Write(Level.Info, errorCode.ToString(), SubSystemID.UNKNOWN, null, null, message, null);
        }

        /// <summary>
        /// These ErrorCodes variants all log under SubSystemID.UNKNOWN, with or without a context.
        /// </summary>
        public string LogError(ErrorCodes errorCode, LoggingContext loggingContext, Exception exception, string message = null)
        {
            return Write(Level.Error, errorCode.ToString(), SubSystemID.UNKNOWN, loggingContext, exception, message, null);
        }

        public string LogError(ErrorCodes errorCode, Exception exception, string message = null)
        {
            return Write(Level.Error, errorCode.ToString(), SubSystemID.UNKNOWN, null, exception, message, null);
        }

        /// <summary>
        /// An error with a context but no code; the exception message is used when message is null.
        /// </summary>
        public string LogError(LoggingContext loggingContext, Exception exception, string message = null)
        {
            return Write(Level.Error, null, SubSystemID.UNKNOWN, loggingContext, exception, message, null);
        }

        /// <summary>
        /// Logs under SubSystemID.WEBUI, with the context from LoggingContext.FromHttpContext and
        /// no client address.
        /// </summary>
        public string LogError(Microsoft.AspNetCore.Http.HttpContext httpContext, Exception exception, string message = null)
        {
            return Write(Level.Error, null, SubSystemID.WEBUI, LoggingContext.FromHttpContext(httpContext), exception, message, null);
        }

        public string LogError(Microsoft.AspNetCore.Http.HttpContext httpContext, LoggingContext loggingContext, Exception exception, string message = null)
        {
            // A missing context, connection or remote address gives a null client address, so no
            // address bracket is written.
            string clientAddress = httpContext == null || httpContext.Connection == null || httpContext.Connection.RemoteIpAddress == null
                ? null
                : httpContext.Connection.RemoteIpAddress.ToString();
            // An explicit loggingContext wins; only a null one is built from the HTTP context.
            return Write(Level.Error, null, SubSystemID.WEBUI, loggingContext ?? LoggingContext.FromHttpContext(httpContext), exception, message, clientAddress);
        }

        /// <summary>
        /// Wraps the tenant id in a new LoggingContext; with no message, the exception's message
        /// becomes the entry text.
        /// </summary>
        public string LogFatal(string tenantId, Exception exception)
        {
            return Write(Level.Fatal, null, SubSystemID.UNKNOWN, new LoggingContext(tenantId), exception, null, null);
        }

        /// <summary>
        /// Probes from the most verbose level down and returns the first enabled one; a logger at
        /// WARN fails All, Debug and Info and returns WARN. Unlike Write, UNKNOWN resolves here
        /// through GetLog to ServiceManager.UNKNOWN rather than to DefaultLog.
        /// </summary>
        public LogLevel GetTenantLogLevel(string tenantId, SubSystemID subSystemID)
        {
            ILogger logger = GetLog(subSystemID).Logger;
            if (logger.IsEnabledFor(Level.All))
            {
                return LogLevel.ALL;
            }

            if (logger.IsEnabledFor(Level.Debug))
            {
                return LogLevel.DEBUG;
            }

            if (logger.IsEnabledFor(Level.Info))
            {
                return LogLevel.INFO;
            }

            if (logger.IsEnabledFor(Level.Warn))
            {
                return LogLevel.WARN;
            }

            if (logger.IsEnabledFor(Level.Error))
            {
                return LogLevel.ERROR;
            }

            // A logger whose threshold lies above Fatal, such as OFF, fails every probe.
            return logger.IsEnabledFor(Level.Fatal) ? LogLevel.FATAL : LogLevel.OFF;
        }

        public bool IsTenantRuleTraceEnabled(string tenantId)
        {
            // Rule tracing is on whenever the RuleTrace logger has debug enabled.
            return LogManager.GetLogger(typeof(LogAccess).Assembly, RuleTraceLoggerName).IsDebugEnabled;
        }

        public void LogRuleTrace(LoggingContext loggingContext, string tableRef, IEnumerable<string> traceItems)
        {
            ILog log = LogManager.GetLogger(typeof(LogAccess).Assembly, RuleTraceLoggerName);
            // A null list writes nothing; an empty list still writes an entry with nothing after
            // the table bracket.
            if (!log.IsDebugEnabled || traceItems == null)
            {
                return;
            }

            // Items go one per line after the context and the table bracket, for example ctx
            // [Order] followed by each item on its own line.
            log.Debug(string.Format("{0} [{1}] {2}", loggingContext ?? new LoggingContext(), tableRef, string.Join(Environment.NewLine, traceItems)));
        }

        /// <summary>
        /// Only appenders implementing IFlushable are flushed, each in turn with up to 5000 ms, so
        /// several slow appenders add up.
        /// </summary>
        public void FlushLogBuffers()
        {
            foreach (var appender in LogManager.GetRepository(typeof(LogAccess).Assembly).GetAppenders())
            {
                var flushable = appender as log4net.Appender.IFlushable;
                if (flushable != null)
                {
                    flushable.Flush(5000);
                }
            }
        }

        /// <summary>
        /// ActivateOptions on every FileAppender, rolling ones included, makes it apply its
        /// settings again and reopen its file.
        /// </summary>
        public void RolloverLogs()
        {
            foreach (var appender in LogManager.GetRepository(typeof(LogAccess).Assembly).GetAppenders())
            {
                var fileAppender = appender as log4net.Appender.FileAppender;
                if (fileAppender != null)
                {
                    fileAppender.ActivateOptions();
                }
            }
        }

        /// <summary>
        /// Maps ErrorCode.none to null so that Write omits the code bracket; other values use the
        /// enum name.
        /// </summary>
        private static string CodeText(ErrorCode errorCode)
        {
            return errorCode == ErrorCode.none ? null : errorCode.ToString();
        }

        /// <summary>
        /// Keeps one cached logger per subsystem id, named by appending the id's enum name to the
        /// prefix.
        /// </summary>
        private static ILog GetLog(SubSystemID subSystemID)
        {
            return Loggers.GetOrAdd(subSystemID, id => LogManager.GetLogger(typeof(LogAccess).Assembly, LoggerPrefix + id));
        }

        /// <summary>
        /// Adapts the data overloads: an Exception in data is logged as the exception, a string
        /// becomes the client address, and anything else, null included, leaves both empty.
        /// </summary>
        private static string Write(Level level, string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data)
        {
            var exception = data as Exception;
            return Write(level, errorCode, subSystemID, loggingContext, exception, message, exception == null ? data as string : null);
        }

        private static string Write(Level level, string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message, string clientAddress)
        {
            // The level check comes before any text is built or id created, so a disabled call
            // costs only the lookup and returns null.
            ILog log = subSystemID == SubSystemID.UNKNOWN ? DefaultLog : GetLog(subSystemID);
            if (!log.Logger.IsEnabledFor(level))
            {
                return null;
            }

            // The id is 32 hex digits with no dashes; it is written first in the entry and also
            // returned to the caller.
            string logEntryId = Guid.NewGuid().ToString("N");
            var text = new StringBuilder();
            // Entry layout: [id] [service] [subsystem] [code] context [client] text, where the
            // code and client brackets appear only when non-empty.
            text.Append('[').Append(logEntryId).Append("] [").Append(LoggingServiceName).Append("] [").Append(subSystemID).Append(']');
            if (!string.IsNullOrEmpty(errorCode))
            {
                text.Append(" [").Append(errorCode).Append(']');
            }

            text.Append(' ').Append(loggingContext ?? new LoggingContext());
            if (!string.IsNullOrEmpty(clientAddress))
            {
                text.Append(" [").Append(clientAddress).Append(']');
            }

            // A non-empty message wins, and the exception message is used only when message is
            // empty; the exception itself is still passed on.
            if (!string.IsNullOrEmpty(message))
            {
                text.Append(' ').Append(message);
            }
            else if (exception != null)
            {
                text.Append(' ').Append(exception.Message);
            }

            // Passing typeof(LogAccess) as the boundary type makes log4net report the caller of
            // LogAccess as the location instead of this method.
            log.Logger.Log(typeof(LogAccess), level, text.ToString(), exception);
            return logEntryId;
        }
    }
}
