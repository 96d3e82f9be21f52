/*
 * Pairs a table reference with a display name, as settable properties.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class CompositeContract
	{
		public string TableRef { get; set; }
		public string DisplayName { get; set; }
	}
}
