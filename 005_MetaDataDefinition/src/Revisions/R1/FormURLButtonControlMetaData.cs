/*
 * Form control that adds an action URL expression and a picture expression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormURLButtonControlMetaData : FormControlMetaData
	{
		public ExpressionMetaData ActionURLExpression { get; set; }
		public ExpressionMetaData PictureExpression { get; set; }
	}
}
