/*
 * Settable product, version, region and landscape values for telemetry; nothing here fills them in
 * or checks them.
 */
namespace ServiceManager.Telemetry
{
    public class TelemetryTenantConfig
    {
        public string ProductName { get; set; }

        public string ProductVersion { get; set; }

        public string AssetManagerVersion { get; set; }

        public string DataCenterRegion { get; set; }

        public string LandscapeType { get; set; }
    }
}
