/*
 * Expression-tree node that nests a whole ExpressionMetaData as Expr, which ISubExpressionNode
 * exposes read-only as IExpressionMetaData.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class SubExpressionNode : ExpressionNode, ISubExpressionNode
		{
			public ExpressionMetaData Expr { get; set; }

			IExpressionMetaData ISubExpressionNode.Expr => Expr;

			public SubExpressionNode()
			{
				Kind = NodeKind.SubExpression;
			}
		}
	}
}
