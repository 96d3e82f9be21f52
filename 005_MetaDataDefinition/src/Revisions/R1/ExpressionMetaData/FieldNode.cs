/*
 * Expression-tree node that points at a field by FieldIndex and may carry a Details subexpression,
 * which IFieldNode shows read-only.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class FieldNode : ExpressionNode, IFieldNode
		{
			public int FieldIndex { get; set; }
			public ExpressionNode Details { get; set; }

			IExpressionNode IFieldNode.Details => Details;

			public FieldNode()
			{
				Kind = NodeKind.Field;
			}
		}
	}
}
