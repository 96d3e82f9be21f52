/*
 * A link given as a display name and a URL string.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ExternalLink
	{
		public string DisplayName { get; set; }

		public string Url { get; set; }
	}
}
