/*
 * Expression-tree node that refers to a stored expression by ExpressionName, with a TableRef and
 * an optional RelationshipNode.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class StoredExpressionNode : ExpressionNode, IStoredExpressionNode
		{
			public string ExpressionName { get; set; }
			public string TableRef { get; set; }
			/// <summary>
			/// Typed as RelationshipNode rather than as any ExpressionNode, and may be null.
			/// </summary>
			public RelationshipNode Relationship { get; set; }

			IRelationshipNode IStoredExpressionNode.Relationship => Relationship;

			public StoredExpressionNode()
			{
				Kind = NodeKind.StoredExpression;
			}
		}
	}
}
