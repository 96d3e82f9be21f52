/*
 * Application Insights switch and identifier; not marked Serializable.
 */
using System;

namespace CentralConfig.Contract
{
	public class TelemetryConfig
	{
		public bool EnableApplicationInsights { get; set; }

		public string ApplicationInsightID { get; set; }
	}
}
