/*
 * Quick action contract naming a child object and a child filter expression.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ILinkObjectActionMetaData : IQuickActionMetaData
	{
		string ChildObject { get; }
		IExpressionMetaData ChildFilterExpr { get; }
	}
}
