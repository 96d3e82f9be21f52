/*
 * Form control carrying a progress bar's expressions in ProgressBar.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormProgressBarControlMetaData : FormControlMetaData
	{
		public FormProgressBarSettings ProgressBar { get; set; }
	}
}
