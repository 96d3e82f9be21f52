/*
 * Label control that also carries the command action its button runs.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormCommandButtonControlMetaData : FormLabelControlMetaData
	{
		public FormButtonActionMetaData ButtonAction { get; set; }
	}
}
