/*
 * A form control with one extra setting, the Action string.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SocialShareControlMetaData : FormControlMetaData
	{
		public string Action { get; set; }
	}
}
