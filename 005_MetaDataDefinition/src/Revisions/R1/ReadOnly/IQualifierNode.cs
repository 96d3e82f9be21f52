/*
 * An expression node naming a qualifier and carrying its ordered argument nodes.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IQualifierNode : IExpressionNode
	{
		string QualifierName { get; }
		IReadOnlyList<IExpressionNode> Arguments { get; }
	}
}
