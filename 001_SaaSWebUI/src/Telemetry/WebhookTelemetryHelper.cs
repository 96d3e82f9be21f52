/*
 * Records webhook telemetry as server counters for the current application. StartExecuteTimer and
 * StopExecuteTimerAndLog must be called in that order around an execution; the stop logs the
 * elapsed milliseconds and a count of one. Creation and payload-size events log single values.
 * Every event goes through LogToCounter, which sends it to the telemetry instance of the log
 * access object.
 */
using DataLayer;
using SaaS.CommonIntegration;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SaaS.WebUI.Telemetry
{
    public class WebhookTelemetryHelper : IWebhookTelemetryHelper
    {
        public struct WebhookEventConstants
        {
            public const string ExecutionTime = "Webhook: ExecutionTime";
            public const string ExecutionCount = "Webhook: Execution";
            public const string ExecutionSize = "Webhook: Execute Payload Size";
            public const string Create = "Webhook: Create";
        }

        private readonly ISessionContext _sessionContext;
        private readonly LogHelper.ILogAccess _logAccess;
        /// <summary>
        /// There is one stopwatch per helper instance, so overlapping executions on the same
        /// instance share and reset the same timer.
        /// </summary>
        private readonly Stopwatch _stopwatch;

        public WebhookTelemetryHelper(ISessionContext sessionContext, LogHelper.ILogAccess logAccess)
        {
            _sessionContext = sessionContext;
            _logAccess = logAccess;
            _stopwatch = new Stopwatch();
        }

        public void StartExecuteTimer()
        {
            // Restart zeroes the elapsed time before starting, so timings never accumulate across
            // executions.
            _stopwatch.Restart();
        }

        public void StopExecuteTimerAndLog()
        {
            // Without a prior StartExecuteTimer this logs the previous elapsed value, or 0 ms on a
            // new instance.
            _stopwatch.Stop();

            // Log execution time of the webhook event
            LogToCounter(WebhookEventConstants.ExecutionTime, "Webhook: ExecutionTime (ms)", _stopwatch.ElapsedMilliseconds);
            
            // Log execution count of the webhook event
            LogToCounter(WebhookEventConstants.ExecutionCount, "Webhook: Execution", 1);
        }

        public void LogCreateWebhook()
        {
            LogToCounter(WebhookEventConstants.Create, "Webhook: Create", 1);
        }

        public void LogRequestPayloadSizeBytes(double size)
        {
            // Zero is accepted; only a negative size is rejected, before anything is logged.
            if(size < 0)
            {
                throw new ArgumentException(S._S("Request payload cannot have a negative size"));
            }

            LogToCounter(WebhookEventConstants.ExecutionSize, "Webhook: Execute Payload Size (bytes)", size);
        }

        private void LogToCounter(string counterName, string counterLabel, double counterValue)
        {
            // Each dictionary holds one entry: the counter name mapped to itself, and the label
            // mapped to the value, for example Webhook: Execution mapped to 1.
            var counterType = new Dictionary<string, string>
            {
                { counterName, counterName }
            };
            var counterValueType = new Dictionary<string, double>
            {
                { counterLabel, counterValue}
            };

            // The session's application id fills two parameters of TrackServerCounter.
            _logAccess.TelemetryInstance.TrackServerCounter(
                counterName,
                _sessionContext.ApplicationID(),
                _sessionContext.ApplicationID(),
                counterType,
                counterValueType
            );
        }
    }
}
