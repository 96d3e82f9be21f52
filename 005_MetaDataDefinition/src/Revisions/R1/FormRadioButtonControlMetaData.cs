/*
 * Data control shown as radio buttons, with a horizontal layout flag.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormRadioButtonControlMetaData : FormDataControlMetaData
	{
		public bool horizontal { get; set; }
	}
}
