/*
 * A quick action with a recipient and a message given as text, plus expressions and their text in
 * parallel lists; the interface reads Expressions directly.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class SendMobileNotificationActionMetaData : QuickActionMetaData, ISendMobileNotificationActionMetaData
	{
		public string To { get; set; }
		public string Message { get; set; }
		public List<ExpressionMetaData> Expressions { get; set; }
		public List<string> ExpressionsText { get; set; }

		IReadOnlyList<IExpressionMetaData> ISendMobileNotificationActionMetaData.Expressions => Expressions;
	}
}
