/*
 * Quick action contract for a push message: title, message text, a To address line and a list of
 * expressions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IMobilePushNotificationActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<IExpressionMetaData> Expressions { get; }
		string Title { get; }
		string Message { get; }
		SendEmailAddressLine To { get; }
	}
}
