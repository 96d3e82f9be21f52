/*
 * Case expression node: the tested value, its WHEN arms and an ELSE action.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ICaseNode : IExpressionNode
	{
		IExpressionNode CaseValue { get; }
		IReadOnlyList<ICaseItemNode> WhenItems { get; }
		IExpressionNode ElseAction { get; }
	}
}
