/*
 * Quick action contract with a plain To string, a message and expressions, unlike the push
 * notification's address line.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ISendMobileNotificationActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<IExpressionMetaData> Expressions { get; }
		string To { get; }
		string Message { get; }
	}
}
