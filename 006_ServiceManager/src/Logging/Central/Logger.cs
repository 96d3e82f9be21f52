/*
 * Lazily created singleton that writes timing entries to the log4net logger
 * ServiceManager.Performance. IsPerformanceLogEnabled stamps a start time and decides whether to
 * time an operation. LogPerformance then takes that start time, computes the elapsed milliseconds
 * and writes one info line with session id, client address and subsystem.
 */
using System;
using System.Configuration;
using log4net;
using Microsoft.AspNetCore.Http;

namespace ServiceManager.Logging.Central
{
    public sealed class Logger : IDisposable
    {
        public const string PerformanceLoggerName = "ServiceManager.Performance";
        public const string PerformanceLogSetting = "PerformanceLogEnabled";

        private static readonly Lazy<Logger> _instance = new Lazy<Logger>(() => new Logger());
        private readonly ILog _performanceLog = LogManager.GetLogger(typeof(Logger).Assembly, PerformanceLoggerName);

        private Logger()
        {
        }

        public static Logger Instance
        {
            get { return _instance.Value; }
        }

        public bool IsPerformanceLogEnabled(string tenantId, out DateTime startTime)
        {
            startTime = DateTime.UtcNow;
            bool enabled;
            // Only a setting that parses as false turns timing off; a missing or unparsable value
            // falls through to the log4net info level.
            if (bool.TryParse(ConfigurationManager.AppSettings[PerformanceLogSetting], out enabled) && !enabled)
            {
                return false;
            }

            return _performanceLog.IsInfoEnabled;
        }

        public void LogPerformance(ISession session, string clientAddress, DateTime startTime, string operation, string subSystem = null, string details = null)
        {
            // Only the log4net level gates this method; the app setting is not read here.
            if (!_performanceLog.IsInfoEnabled)
            {
                return;
            }

            TimeSpan elapsed = DateTime.UtcNow - startTime;
            string sessionId = null;
            // A thrown InvalidOperationException is swallowed, and the entry gets an empty session
            // id.
            try
            {
                sessionId = session == null || !session.IsAvailable ? null : session.Id;
            }
            catch (InvalidOperationException)
            {
            }

            // For example: [s1] [client] [DATALAYER] Save took 42 ms. rows=3; the {4:0} format
            // rounds to whole milliseconds.
            _performanceLog.Info(string.Format("[{0}] [{1}] [{2}] {3} took {4:0} ms. {5}",
                sessionId,
                clientAddress,
                subSystem,
                operation,
                elapsed.TotalMilliseconds,
                details));
        }

        public void Dispose()
        {
        }
    }
}
