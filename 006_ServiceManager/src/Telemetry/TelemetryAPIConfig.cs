/*
 * Tenant telemetry settings extended with switches and ids for client analytics, tag management
 * and application insights; booleans start false and strings start null.
 */
namespace ServiceManager.Telemetry
{
    public class TelemetryAPIConfig : TelemetryTenantConfig
    {
        public bool EnableGoogleAnalytics { get; set; }

        public string GoogleAnalyticsID { get; set; }

        public bool EnableApplicationInsightsClient { get; set; }

        public string ApplicationInsightID { get; set; }

        public bool EnableGoogleTagManager { get; set; }

        public string GTMContainerId { get; set; }
    }
}
