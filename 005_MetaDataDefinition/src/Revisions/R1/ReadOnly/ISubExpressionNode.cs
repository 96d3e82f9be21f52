/*
 * An expression node that embeds a whole nested expression.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ISubExpressionNode : IExpressionNode
	{
		IExpressionMetaData Expr { get; }
	}
}
