/*
 * An expression node that wraps a single argument node.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IPlaceHolderNode : IExpressionNode
	{
		IExpressionNode Argument { get; }
	}
}
