/*
 * Adapts ServiceManager.Logging.LogAccess to the ILogAccess contract. Each method forwards to the
 * single LogAccess instance created in the constructor, which also supplies the telemetry logger.
 */
using HEAT.EventLogger.Contract;
using ServiceManager.Logging;
using ServiceManager.Telemetry;
using ServiceManager.Telemetry.Contract;
using System;
using LogAccess = ServiceManager.Logging.LogAccess;
using LoggingSystem = ServiceManager.Logging.LoggingSystem;

namespace SaaS.WebUI.LogHelper
{
    public class LogAccessWrapper : ILogAccess
    {
        private readonly LogAccess _logAccess;

        public LogAccessWrapper()
        {
            _logAccess = new LogAccess();
            // Falls back to a new TelemetryLogger when LogAccess supplies none, so
            // TelemetryInstance is set after construction.
            TelemetryInstance = _logAccess.TelemetryInstance ?? new TelemetryLogger();
        }
        
        public ITelemetryLogger TelemetryInstance { get; set; }

        public string LogInfo(SubSystemID subsystemId, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientIpAddress = null, string targetSite = null, string stackTrace = null)
        {
            // The error code enum is passed as its string name; targetSite and stackTrace are
            // accepted but not forwarded.
            return _logAccess.LogInfo(errorCode.ToString(), subsystemId, loggingContext, message, clientIpAddress);
        }

        public string LogError(string errorCode, SubSystemID subsystemId, LoggingContext loggingContext, Exception exception, string message = null, string clientIpAddress = null, LoggingSystem loggingSystem = default(LoggingSystem))
        {
            // loggingSystem is accepted but not forwarded.
            return _logAccess.LogError(errorCode, subsystemId, loggingContext, exception, message, clientIpAddress);
        }
    }
}
