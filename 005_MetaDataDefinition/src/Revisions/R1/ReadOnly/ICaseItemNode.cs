/*
 * One WHEN arm of an ICaseNode: patterns or values plus the action node.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ICaseItemNode : IExpressionNode
	{
		IReadOnlyList<IExpressionNode> PatternsOrValues { get; }
		IExpressionNode WhenAction { get; }
	}
}
