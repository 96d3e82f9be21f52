/*
 * Expression-tree node that applies one UnaryOp to a single Arg node, exposed read-only through
 * IUnaryNode.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class UnaryNode : ExpressionNode, IUnaryNode
		{
			public UnaryOp Op { get; set; }
			public ExpressionNode Arg { get; set; }

			IExpressionNode IUnaryNode.Arg => Arg;

			public UnaryNode()
			{
				Kind = NodeKind.Unary;
			}
		}
	}
}
