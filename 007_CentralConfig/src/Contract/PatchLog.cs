/*
 * Serializable patch entry for a tenant: package and patch names, index, patch, start and finish
 * times, warning and error message arrays, and created and last-modified audit fields.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class PatchLog
	{
		public string RecId { get; set; }

		public string TenantRecId { get; set; }

		public string PackageName { get; set; }

		public string PatchName { get; set; }

		public int PatchIndex { get; set; }

		public DateTime PatchTime { get; set; }

		public DateTime PatchStartTime { get; set; }

		public DateTime PatchFinishTime { get; set; }

		public string[] WarningMessage { get; set; }

		public string[] ErrorMessage { get; set; }

		public string CreatedBy { get; set; }

		public DateTime CreatedDateTime { get; set; }

		public string LastModBy { get; set; }

		public DateTime LastModDateTime { get; set; }

		public bool ReadOnly { get; set; }
	}
}
