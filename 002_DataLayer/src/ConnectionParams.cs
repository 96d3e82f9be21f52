/*
 * A serializable set of data-access settings: provider, connection string, time-zone choice and
 * tenant. Clone copies all four.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class ConnectionParams
	{
		/// <summary>
		/// Leaves the strings null and UseServerTimeZone false until the properties are set.
		/// </summary>
		public ConnectionParams()
		{
		}

		public ConnectionParams(string provider, string connectionString, bool useServerTimeZone, string tenantId)
		{
			Provider = provider;
			ConnectionString = connectionString;
			UseServerTimeZone = useServerTimeZone;
			TenantId = tenantId;
		}

		public string Provider { get; set; }

		public string ConnectionString { get; set; }

		public bool UseServerTimeZone { get; set; }

		public string TenantId { get; set; }

		/// <summary>
		/// Copies the four values into a new instance. Strings cannot be changed in place, so
		/// changing a property on the copy does not affect the original.
		/// </summary>
		public ConnectionParams Clone()
		{
			return new ConnectionParams(Provider, ConnectionString, UseServerTimeZone, TenantId);
		}
	}
}
