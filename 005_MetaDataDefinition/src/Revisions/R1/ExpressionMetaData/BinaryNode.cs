/*
 * Expression node with a left operand, a BinaryOp and a right operand. The interface returns the
 * same child nodes, and the constructor marks Kind as Binary.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class BinaryNode : ExpressionNode, IBinaryNode
		{
			public ExpressionNode Left { get; set; }
			public BinaryOp Op { get; set; }
			public ExpressionNode Right { get; set; }

			IExpressionNode IBinaryNode.Left => Left;
			IExpressionNode IBinaryNode.Right => Right;

			public BinaryNode()
			{
				Kind = NodeKind.Binary;
			}
		}
	}
}
