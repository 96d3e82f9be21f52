/*
 * Serializable tenant settings wrapping a TenantRecord with creation time, named and concurrent
 * seat counts, licensed devices and session timeout.
 */
using System;
using MetaDataDefinition.Revisions.R1;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantSetting
	{
		public string RecId { get; set; }

		public TenantRecord TenantRecord { get; set; }

		public DateTime CreatedDateTime { get; set; }

		public int NamedSeats { get; set; }

		public int ConcurrentSeats { get; set; }

		public int LicensedDevices { get; set; }

		public int SessionTimeout { get; set; }
	}
}
