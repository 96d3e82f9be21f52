/*
 * An expression node that refers to a stored expression by name and table, with a relationship
 * node to reach it through.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IStoredExpressionNode : IExpressionNode
	{
		string ExpressionName { get; }
		string TableRef { get; }
		IRelationshipNode Relationship { get; }
	}
}
