/*
 * Holds one field name string in the settable Field property.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class IncludeObjectsFromField
	{
		public string Field { get; set; }
	}
}
