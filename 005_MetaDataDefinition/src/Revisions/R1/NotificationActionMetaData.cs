/*
 * A quick action describing a notification subscription: subscription id, field list, filter
 * strings, operation type and service id. Fields is exposed read-only as the same list.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class NotificationActionMetaData : QuickActionMetaData, INotificationActionMetaData
	{
		public string SubscriptionId { get; set; }
		public List<string> Fields { get; set; }
		public List<string> Filter { get; set; }
		public short OperationType { get; set; }
		public int ESCServiceId { get; set; }

		IReadOnlyList<string> INotificationActionMetaData.Fields => Fields;
	}
}
