/*
 * Data control adding condition and search-condition expressions, without link field or grid
 * names.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormLinkFieldOnConditionControlMetaData : FormDataControlMetaData
	{
		public ExpressionMetaData ConditionExpression { get; set; }
		public ExpressionMetaData SearchCondition { get; set; }
	}
}
