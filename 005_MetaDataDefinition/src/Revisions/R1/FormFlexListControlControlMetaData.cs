/*
 * Form control carrying FlexListSettings.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormFlexListControlControlMetaData : FormControlMetaData
	{
		public FlexListSettings FlexListSettings { get; set; }
	}
}
