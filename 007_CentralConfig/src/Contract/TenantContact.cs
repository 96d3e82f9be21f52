/*
 * Serializable contact person: full name, primary email and primary phone.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantContact
	{
		public string FullName { get; set; }

		public string PrimaryEmail { get; set; }

		public string PrimaryPhone { get; set; }
	}
}
