/*
 * Expression-tree node describing a relationship: its kind, tag, type and subtype names, a field,
 * and optional Context and Constraint nodes with a ConstraintType.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class RelationshipNode : ExpressionNode, IRelationshipNode
		{
			public RelationshipKind RelationshipKind { get; set; }
			public string Tag { get; set; }
			public string TypeName { get; set; }
			public string SubtypeName { get; set; }
			public string Field { get; set; }
			public ExpressionNode Context { get; set; }
			public ExpressionNode Constraint { get; set; }
			public ConstraintType ConstraintType { get; set; }

			/// <summary>
			/// The interface returns these same child nodes typed as IExpressionNode, and either
			/// may be null.
			/// </summary>
			IExpressionNode IRelationshipNode.Context => Context;
			IExpressionNode IRelationshipNode.Constraint => Constraint;

			public RelationshipNode()
			{
				Kind = NodeKind.Relationship;
			}
		}
	}
}
