/*
 * A quick action for a mobile push notification. It holds a title, a message, a recipient line,
 * expressions with their text, and display names keyed by string. Expressions maps explicitly to
 * the read-only interface as the same list, typed as IExpressionMetaData.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class MobilePushNotificationActionMetaData : QuickActionMetaData, IMobilePushNotificationActionMetaData
	{
		public string Title { get; set; }
		public string Message { get; set; }
		public SendEmailAddressLine To { get; set; }
		public List<ExpressionMetaData> Expressions { get; set; }
		public List<string> ExpressionsText { get; set; }
		public Dictionary<string, string> MobileAddressBookDisplayNames { get; set; }

		IReadOnlyList<IExpressionMetaData> IMobilePushNotificationActionMetaData.Expressions => Expressions;
	}
}
