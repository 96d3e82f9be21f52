/*
 * Quick action contract pointing at a child table through a relationship tag, naming a child
 * action and a child filter expression.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IRunForChildActionMetaData : IQuickActionMetaData
	{
		string ChildTableRef { get; }
		string RelationshipTag { get; }
		string ChildActionId { get; }
		IExpressionMetaData ChildFilterExpr { get; }
	}
}
