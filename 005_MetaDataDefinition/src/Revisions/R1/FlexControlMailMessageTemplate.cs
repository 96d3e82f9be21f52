/*
 * Flex control template for mail messages that adds a highlightExpression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FlexControlMailMessageTemplate : FlexControlTemplate
	{
		public ExpressionMetaData highlightExpression { get; set; }
	}
}
