/*
 * Routes Serilog events from the OpenID Connect stack into the application's LogAccess logger. The
 * extension method builds a message-template formatter and registers the sink. Emit renders each
 * event to text and builds a logging context from the current request. It then forwards the text
 * under the "Authentication" category at a matching severity.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Web;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using ServiceManager.Logging;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.IdentityServer
{
    /// <summary>
    /// Log sink for OIDC logger
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class OIDCLogSink : ILogEventSink
    {
        private MessageTemplateTextFormatter _formatter;

        public OIDCLogSink(MessageTemplateTextFormatter formatter)
        {
            _formatter = formatter;
        }

        /// <summary>
        /// Requires HttpContext.Current, because the logging context is read from the live request.
        /// The context comes from the management instance id in the request URL when one is found.
        /// Otherwise it comes from the whole converted HTTP context.
        /// </summary>
        public void Emit(LogEvent logEvent)
        {
            var logger = new LogAccess();

            if (logEvent == null)
            {
                throw new ArgumentNullException("logEvent");
            }

            var stringWriter = new StringWriter();
            _formatter.Format(logEvent, stringWriter);
            // Trim drops the trailing newline that the default template leaves when an event has
            // no exception.
            var resultString = stringWriter.ToString().Trim();

            var isoId = ManagementInstance.GetId((HttpContext.Current.Request.Url));
            LoggingContext loggingContext;
            if (isoId != null)
            {
                loggingContext = LoggingContext.FromParameters(
                    isoId: isoId,
                    deviceId: null,
                    sessionId: null,
                    requestId: null
                );
            }
            else
            {
                loggingContext = LoggingContext.FromHttpContext(Context.ContextConverter.Convert(HttpContext.Current));
            }

            // Fatal, Error, Warning and Information map one to one. Verbose, Debug and any other
            // level go to LogDebug.
            switch (logEvent.Level)
            {
                case LogEventLevel.Fatal:
                    logger.LogFatal("Authentication", SubSystemID.OPENIDCONNECT, loggingContext, resultString, null);
                    break;
                case LogEventLevel.Error:
                    logger.LogError("Authentication", SubSystemID.OPENIDCONNECT, loggingContext, resultString, null);
                    break;
                case LogEventLevel.Warning:
                    logger.LogWarn("Authentication", SubSystemID.OPENIDCONNECT, loggingContext, resultString, null);
                    break;
                case LogEventLevel.Information:
                    logger.LogInfo("Authentication", SubSystemID.OPENIDCONNECT, loggingContext, resultString, null);
                    break;
                default:
                    logger.LogDebug("Authentication", SubSystemID.OPENIDCONNECT, loggingContext, resultString, null);
                    break;
            }
        }
    }

    [ExcludeFromCodeCoverage]
    internal static class OIDCLogSinkExtensions
    {
        private const string DefaultOutputTemplate =
            "{Message}{NewLine}{Exception}";

        /// <summary>
        /// With the defaults, every level from Verbose upward reaches the sink, and each entry is
        /// the rendered message followed by any exception on the next line. A null sink
        /// configuration or template is rejected before anything is registered.
        /// </summary>
        public static LoggerConfiguration OIDCLog(
            this Serilog.Configuration.LoggerSinkConfiguration sinkConfiguration,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            string outputTemplate = DefaultOutputTemplate,
            IFormatProvider formatProvider = null)
        {
            if (sinkConfiguration == null) throw new ArgumentNullException("sinkConfiguration");
            if (outputTemplate == null) throw new ArgumentNullException("outputTemplate");

            var formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);

            return sinkConfiguration.Sink(new OIDCLogSink(formatter), restrictedToMinimumLevel);
        }
    }
}
