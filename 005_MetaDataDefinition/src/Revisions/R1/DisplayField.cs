/*
 * Pairs a field reference with a display name for IDisplayField.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class DisplayField : IDisplayField
	{
		public string FieldRef { get; set; }
		public string DisplayName { get; set; }
	}
}
