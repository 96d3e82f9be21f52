/*
 * Contract for reporting named server counters, carrying string properties and numeric metrics,
 * and timed requests with a response code; success defaults to true.
 */
using System;
using System.Collections.Generic;

namespace ServiceManager.Telemetry.Contract
{
    public interface ITelemetryLogger
    {
        void TrackServerCounter(string name, string userId, string tenantId, IDictionary<string, string> properties, IDictionary<string, double> metrics);

        void TrackRequest(string serviceName, string tenantId, string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success = true);
    }
}
