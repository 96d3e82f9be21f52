/*
 * Settings of an email quick action: the sender and the To, Cc and Bcc lines, the subject, the
 * body with an HTML flag, expressions with their text, display names per address, and an
 * attachments filter in text and expression form. ChildTableRef and RelationshipPath tie it to
 * related records.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class SendEmailActionMetaData : QuickActionMetaData, ISendEmailActionMetaData, IChildTableRefMetaData
	{
		public string ChildTableRef { get; set; }
		public string RelationshipPath { get; set; }
		public SendEmailAddressLine From { get; set; }
		public SendEmailAddressLine To { get; set; }
		public SendEmailAddressLine Cc { get; set; }
		public SendEmailAddressLine Bcc { get; set; }
		public string Subject { get; set; }
		public string BodyText { get; set; }
		public bool IsHtml { get; set; }
		public List<ExpressionMetaData> Expressions { get; set; }
		public List<string> ExpressionsText { get; set; }
		public Dictionary<string, string> EmailAddressDisplayNames { get; set; }
		public string AttachmentsFilter { get; set; }
		public ExpressionMetaData AttachmentsFilterExpr { get; set; }

		/// <summary>
		/// Only Expressions gets a read-only view here, and it is the same list.
		/// </summary>
		IReadOnlyList<IExpressionMetaData> ISendEmailActionMetaData.Expressions => Expressions;
	}
}
