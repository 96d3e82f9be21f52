/*
 * An expression node that applies one unary operator from ExpressionMetaData to one argument node.
 */
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IUnaryNode : IExpressionNode
	{
		UnaryOp Op { get; }
		IExpressionNode Arg { get; }
	}
}
