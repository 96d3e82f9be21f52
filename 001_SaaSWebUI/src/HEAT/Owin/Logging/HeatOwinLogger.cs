using HEAT.Legacy.Authentication.Sso.Logging;
using Microsoft.Owin;
using Microsoft.Owin.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Uno.Authentication.Logging;

namespace HEAT.Owin.Logging
{
    /// <summary>
    /// Provides singleton for owin ILogger factory realisation
    /// </summary>
    public class HeatOwinLoggerFactory : ILoggerFactory
    {
        private ConcurrentDictionary<string, ILogger> loggers = new ConcurrentDictionary<string, ILogger>();
        /// <summary>
        /// Contructor for the HeatOwinLoggerFactory
        /// </summary>
        public HeatOwinLoggerFactory()
        {

        }

        /// <summary>
        /// Get the owin ILogger implementation
        /// </summary>
        /// <param name="name">Encapsulating class name</param>
        /// <returns></returns>
        public ILogger Create(string name)
        {
            return loggers.GetOrAdd(name, n => new HeatOwinLogger());
        }
    }

    /// <summary>
    /// Implementation of HeatOwin ILogger that inherits from SsoErrorLogImpl
    /// </summary>
    class HeatOwinLogger : SsoErrorLogImpl, Microsoft.Owin.Logging.ILogger
    {
        /// <summary>
        /// Provides writing logs, implementation of owin library
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="eventId"></param>
        /// <param name="state"></param>
        /// <param name="exception"></param>
        /// <param name="formatter"></param>
        /// <returns></returns>
        public bool WriteCore(System.Diagnostics.TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter)
        {
            var log = state as Uno.Authentication.Logging.SsoLogEntry;
            if(log == null)
            {
                log = new Uno.Authentication.Logging.SsoLogEntry
                {
                    Action = "Owin message",
                    Details = formatter(state, exception),
                    Severity = Uno.Authentication.Logging.Severity.Error
                };
            }
            var entry = new HEAT.Legacy.Authentication.Sso.Logging.SsoLogEntry
            {
                Action = log.Action,
                Details = log.Details,
                DetailType = log.DetailType,
                Exception = log.Exception,
                Severity = log.Severity
            };
            var tenantEntry = log as Uno.Authentication.Logging.TenantLogEntry;
            if (tenantEntry != null && !String.IsNullOrEmpty(tenantEntry.TenantId))
            {
                entry = new HEAT.Legacy.Authentication.Sso.Logging.TenantLogEntry(entry, tenantEntry.TenantId);
            }
            Log(entry);
            return true;
        }
    }
}
