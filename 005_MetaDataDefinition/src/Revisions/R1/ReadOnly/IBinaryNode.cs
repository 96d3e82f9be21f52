/*
 * Expression-tree node joining a left and a right node with a BinaryOp.
 */
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IBinaryNode : IExpressionNode
	{
		IExpressionNode Left { get; }
		BinaryOp Op { get; }
		IExpressionNode Right { get; }
	}
}
