/*
 * Field node: an integer field index plus a details node.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldNode : IExpressionNode
	{
		int FieldIndex { get; }
		IExpressionNode Details { get; }
	}
}
