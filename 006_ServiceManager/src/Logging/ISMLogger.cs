/*
 * Logging contract with one message overload per level, plus exception overloads for error and
 * fatal; each takes a string error code, a subsystem and a logging context.
 */
using System;

namespace ServiceManager.Logging
{
    public interface ISMLogger
    {
        /// <summary>
        /// LogAccess returns the new entry's id, or null when the level is disabled for the
        /// subsystem.
        /// </summary>
        string LogDebug(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null);

        string LogInfo(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null);

        string LogWarn(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null);

        string LogError(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, string message, object data = null);

        string LogError(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null);

        string LogFatal(string errorCode, SubSystemID subSystemID, LoggingContext loggingContext, Exception exception, string message = null, string clientAddress = null);
    }
}
