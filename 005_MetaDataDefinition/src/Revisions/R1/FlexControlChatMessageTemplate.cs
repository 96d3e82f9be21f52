/*
 * Flex control template for chat messages that adds a highlightExpression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FlexControlChatMessageTemplate : FlexControlTemplate
	{
		public ExpressionMetaData highlightExpression { get; set; }
	}
}
