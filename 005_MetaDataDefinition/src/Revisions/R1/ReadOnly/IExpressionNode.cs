/*
 * Base of the expression-tree node interfaces; each node reports its NodeKind.
 */
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IExpressionNode
	{
		NodeKind Kind { get; }
	}
}
