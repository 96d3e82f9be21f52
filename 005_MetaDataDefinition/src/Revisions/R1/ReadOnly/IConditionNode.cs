/*
 * If-then-else node: a condition with true and false branch nodes.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IConditionNode : IExpressionNode
	{
		IExpressionNode Condition { get; }
		IExpressionNode WhenTrue { get; }
		IExpressionNode WhenFalse { get; }
	}
}
