using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TelemetryConfig
	{
		public bool EnableApplicationInsights { get; set; }

		public string ApplicationInsightID { get; set; }
	}
}
