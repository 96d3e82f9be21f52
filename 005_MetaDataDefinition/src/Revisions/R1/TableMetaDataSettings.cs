/*
 * Per-table sync settings: an optional time to live, a refresh interval and the last reset time,
 * each null when unset, plus an audit stamp.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	public class TableMetaDataSettings : ITableSettings
	{
		public string TableRef { get; set; }
		public int? SynchronizedDataTimeToLive { get; set; }
		public int? SynchronizedDataRefreshInterval { get; set; }
		public DateTime? LastSynchronizedDataResetDateTime { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
	}
}
