/*
 * Serializable wrapper around a list of telemetry settings.
 */
using System;
using System.Collections.Generic;

namespace DataLayer
{
	[Serializable]
	public class TenantLevelTelemetryConfigList
	{
		/// <summary>
		/// Starts as an empty list, so it is not null unless set to null.
		/// </summary>
		public List<TenantLevelTelemetryConfig> TelemetryConfig { get; set; } = new List<TenantLevelTelemetryConfig>();
	}
}
