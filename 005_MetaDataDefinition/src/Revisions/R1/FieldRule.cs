/*
 * A named rule tied to a field by FieldName, with a description, an expression and a Disable flag.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FieldRule : IFieldRule
	{
		public string Name { get; set; }
		public string FieldName { get; set; }
		public string Description { get; set; }
		public bool Disable { get; set; }
		public ExpressionMetaData Expression { get; set; }

		IExpressionMetaData IFieldRule.Expression => Expression;
	}
}
