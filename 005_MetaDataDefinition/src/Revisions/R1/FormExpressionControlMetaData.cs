/*
 * Form control that adds a ValueExpression instead of binding a FieldRef.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormExpressionControlMetaData : FormControlMetaData
	{
		public ExpressionMetaData ValueExpression { get; set; }
	}
}
