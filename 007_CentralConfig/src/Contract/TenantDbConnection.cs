/*
 * Serializable pairing of a tenant id with its database connection string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantDbConnection
	{
		public string TenantId { get; set; }

		public string DBConnectionString { get; set; }
	}
}
