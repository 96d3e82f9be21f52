/*
 * Quick action contract for an email: child table, relationship path, From, To, Cc and Bcc address
 * lines, and expressions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ISendEmailActionMetaData : IQuickActionMetaData
	{
		string ChildTableRef { get; }
		string RelationshipPath { get; }
		SendEmailAddressLine From { get; }
		SendEmailAddressLine To { get; }
		SendEmailAddressLine Cc { get; }
		SendEmailAddressLine Bcc { get; }
		IReadOnlyList<IExpressionMetaData> Expressions { get; }
	}
}
