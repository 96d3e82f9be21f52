/*
 * Logging contract for the web UI: one call writes an informational entry and another writes an
 * error entry, each tagged with a subsystem and a logging context, and a telemetry logger can be
 * set.
 */
using System;
using ServiceManager.Logging;
using ServiceManager.Telemetry.Contract;

namespace SaaS.WebUI.LogHelper
{
    public interface ILogAccess
    {
        ITelemetryLogger TelemetryInstance { get; set; }

        string LogInfo(SubSystemID subsystemId, LoggingContext loggingContext, string message, ErrorCode errorCode, string clientIpAddress = null, string targetSite = null, string stackTrace = null);

        string LogError(string errorCode, SubSystemID subsystemId, LoggingContext loggingContext, Exception exception, string message = null, string clientIpAddress = null, LoggingSystem loggingSystem = default(LoggingSystem));
    }
}
