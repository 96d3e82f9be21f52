/*
 * One telemetry setting: a type name, an enable flag and a key code.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class TenantLevelTelemetryConfig
	{
		public string TelemetryType { get; set; }
		public bool Enable { get; set; }
		public string KeyCode { get; set; }
	}
}
