/*
 * Serializable core tenant record: id, provider name, connection string, server time-zone flag and
 * maintenance flag.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantRecord
	{
		public string TenantId { get; set; }

		public string ProviderName { get; set; }

		public string DBConnectionString { get; set; }

		public bool UseServerTimeZone { get; set; }

		public bool IsInMaintenanceMode { get; set; }
	}
}
