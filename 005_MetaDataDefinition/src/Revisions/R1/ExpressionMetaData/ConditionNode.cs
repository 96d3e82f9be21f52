/*
 * Expression node with three children, Condition, WhenTrue and WhenFalse, returned unchanged
 * through the interface. Its constructor sets Kind to Condition.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class ConditionNode : ExpressionNode, IConditionNode
		{
			public ExpressionNode Condition { get; set; }
			public ExpressionNode WhenTrue { get; set; }
			public ExpressionNode WhenFalse { get; set; }

			IExpressionNode IConditionNode.Condition => Condition;
			IExpressionNode IConditionNode.WhenTrue => WhenTrue;
			IExpressionNode IConditionNode.WhenFalse => WhenFalse;

			public ConditionNode()
			{
				Kind = NodeKind.Condition;
			}
		}
	}
}
