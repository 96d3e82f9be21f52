/*
 * Builds a fresh config on every call from the product name and version alone, leaving every other
 * field at its default.
 */
namespace ServiceManager.Telemetry
{
    public static class TelemetryAPI
    {
        public static TelemetryAPIConfig GetTelemetryConfigCached(string tenantId, string loginId, string productName = null, string productVersion = null)
        {
            return new TelemetryAPIConfig { ProductName = productName, ProductVersion = productVersion };
        }
    }
}
