/*
 * A named check run on save, which can be disabled and limited to inserts or updates. It pairs a
 * validation expression with a message expression, and both are exposed read-only through
 * IExpressionMetaData.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ValidationOnSaveRule : IValidationOnSaveRule
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public bool Disable { get; set; }
		public bool CheckOnInsert { get; set; }
		public bool CheckOnUpdate { get; set; }
		public ExpressionMetaData ValidationExpression { get; set; }
		public ExpressionMetaData MessageExpression { get; set; }

		IExpressionMetaData IValidationOnSaveRule.ValidationExpression => ValidationExpression;
		IExpressionMetaData IValidationOnSaveRule.MessageExpression => MessageExpression;
	}
}
