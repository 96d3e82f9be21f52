/*
 * A named validation rule with disable, insert and update flags, a validation expression and a
 * message expression.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IValidationOnSaveRule
	{
		string Name { get; }
		string Description { get; }
		bool Disable { get; }
		bool CheckOnInsert { get; }
		bool CheckOnUpdate { get; }
		IExpressionMetaData ValidationExpression { get; }
		IExpressionMetaData MessageExpression { get; }
	}
}
