/*
 * Implements the telemetry logger contract with empty method bodies, so each counter and request
 * passed to it is dropped without an error.
 */
using System;
using System.Collections.Generic;
using ServiceManager.Telemetry.Contract;

namespace ServiceManager.Telemetry
{
    public class TelemetryLogger : ITelemetryLogger
    {
        public void TrackServerCounter(string name, string userId, string tenantId, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
        }

        public void TrackRequest(string serviceName, string tenantId, string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success = true)
        {
        }
    }
}
