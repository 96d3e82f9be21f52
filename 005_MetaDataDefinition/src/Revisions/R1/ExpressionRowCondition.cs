/*
 * Row condition whose Kind the constructor sets to Expression, holding the condition both as
 * ExpressionString text and as an ExpressionMetaData tree.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ExpressionRowCondition : RowConditionDefinition, IExpressionRowCondition
	{
		public ExpressionRowCondition()
		{
			Kind = RowConditionKind.Expression;
		}

		public string ExpressionString { get; set; }
		public ExpressionMetaData Expression { get; set; }

		IExpressionMetaData IExpressionRowCondition.Expression => Expression;
	}
}
