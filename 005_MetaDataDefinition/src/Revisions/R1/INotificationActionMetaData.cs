/*
 * Quick action contract holding a subscription id and a read-only list of field strings.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface INotificationActionMetaData : IQuickActionMetaData
	{
		string SubscriptionId { get; }
		IReadOnlyList<string> Fields { get; }
	}
}
