/*
 * Form control that adds a PictureExpression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormButtonControlMetaData : FormControlMetaData
	{
		public ExpressionMetaData PictureExpression { get; set; }
	}
}
