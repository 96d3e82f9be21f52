/*
 * Times a block of code and writes a single line of the form name took N ms. The line is tagged
 * with an application id read from a session context or from either kind of HTTP context.
 * Disposing writes at Debug, so a using block logs its own duration. Once a line is written, later
 * calls, Dispose included, do nothing, while EndTiming only stops the clock.
 */
using System;
using System.Diagnostics;
using DataLayer;
using SaaS.WebUI.Context;
using ServiceManager.Logging;

namespace SaaS.WebUI.LogHelper
{
    public class LogHelperBlockTimer : IDisposable
    {
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// The clock starts when the instance is created, before the constructor body runs.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly string _blockName;
        private readonly string _applicationId;
        private bool _written;

        public LogHelperBlockTimer(ISessionContext sessionContext, string blockName)
        {
            _blockName = blockName;
            _applicationId = sessionContext?.ApplicationID();
        }

        public LogHelperBlockTimer(System.Web.HttpContext context, string blockName)
        {
            _blockName = blockName;
            _applicationId = context?.Items[ContextConst.ApplicationId] as string;
        }

        public LogHelperBlockTimer(Microsoft.AspNetCore.Http.HttpContext context, string blockName)
        {
            _blockName = blockName;
            object applicationId = null;
            // A null context or a missing key leaves the application id null.
            context?.Items.TryGetValue(ContextConst.ApplicationId, out applicationId);
            _applicationId = applicationId as string;
        }

        public TimeSpan Elapsed => _stopwatch.Elapsed;

        public string BlockName => _blockName;

        public int BlockMS => (int)_stopwatch.ElapsedMilliseconds;

        public void EndTiming()
        {
            _stopwatch.Stop();
        }

        public void EndTimingAndWriteLog()
        {
            EndTimingAndWriteLog(LogLevel.Debug);
        }

        public void EndTimingAndWriteLog(LogLevel level)
        {
            if (_written)
            {
                return;
            }

            _written = true;
            _stopwatch.Stop();
            var message = string.Format("{0} took {1} ms", _blockName, _stopwatch.ElapsedMilliseconds);
            var loggingContext = new LoggingContext(_applicationId);
            // The level is matched by name, so any level other than Debug is written through
            // LogInfo.
            if (string.Equals(level.ToString(), "Debug", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(SubSystemID.AAN_WEB_USER_INTERFACE, loggingContext, message);
            }
            else
            {
                _logger.LogInfo(SubSystemID.AAN_WEB_USER_INTERFACE, loggingContext, message);
            }
        }

        public void Dispose()
        {
            EndTimingAndWriteLog();
        }
    }
}
