/*
 * Serializable remote control settings: web service and client download URLs, admin credentials
 * and tenant name.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantRemoteControlData
	{
		public string WebServiceUrl { get; set; }

		public string ClientDownloadUrl { get; set; }

		public string AdminUsername { get; set; }

		public string AdminPassword { get; set; }

		public string TenantName { get; set; }
	}
}
