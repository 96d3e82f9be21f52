/*
 * An expression node holding a constant; Value is typed object so a literal of any kind fits.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ILiteralNode : IExpressionNode
	{
		object Value { get; }
	}
}
