/*
 * Serializable holder of an identity record's id, tenant URL, credentials, API key and audit user
 * names.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class SAPIdentityData
	{
		public string RecId { get; set; }
		public string TenantUrl { get; set; }
		public string UserId { get; set; }
		public string Password { get; set; }
		public string ApiKey { get; set; }
		public string CreatedBy { get; set; }
		public string LastModBy { get; set; }
	}
}
