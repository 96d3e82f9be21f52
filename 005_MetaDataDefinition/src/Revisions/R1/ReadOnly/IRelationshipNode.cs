/*
 * An expression node that reaches across a relationship by kind, tag, type and subtype, with
 * context and constraint nodes; the static import supplies RelationshipKind and ConstraintType.
 */
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRelationshipNode : IExpressionNode
	{
		RelationshipKind RelationshipKind { get; }
		string Tag { get; }
		string TypeName { get; }
		string SubtypeName { get; }
		string Field { get; }
		IExpressionNode Context { get; }
		IExpressionNode Constraint { get; }
		ConstraintType ConstraintType { get; }
	}
}
