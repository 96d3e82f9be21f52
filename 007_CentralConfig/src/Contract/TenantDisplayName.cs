/*
 * Serializable pairing of a tenant URL with its display name.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantDisplayName
	{
		public string TenantUrl { get; set; }

		public string DisplayName { get; set; }
	}
}
