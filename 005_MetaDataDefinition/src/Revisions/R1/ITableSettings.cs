/*
 * Per-table synchronized data settings, where both numbers and the reset time may be null.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ITableSettings
	{
		string TableRef { get; }
		int? SynchronizedDataTimeToLive { get; }
		int? SynchronizedDataRefreshInterval { get; }
		DateTime? LastSynchronizedDataResetDateTime { get; }
	}
}
