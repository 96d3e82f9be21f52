/*
 * Static hook that takes a service name and a telemetry logger; its body is empty, so a call takes
 * no action.
 */
using ServiceManager.Telemetry.Contract;

namespace ServiceManager.Telemetry
{
    public static class AppdomainTelemetryUtil
    {
        public static void StartServerTelemetry(string serviceName, ITelemetryLogger telemetryLogger)
        {
        }
    }
}
