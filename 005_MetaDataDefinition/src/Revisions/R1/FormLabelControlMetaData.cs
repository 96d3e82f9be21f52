/*
 * Form control that adds a LabelExpression; the data and command-button controls derive from it.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormLabelControlMetaData : FormControlMetaData
	{
		public ExpressionMetaData LabelExpression { get; set; }
	}
}
