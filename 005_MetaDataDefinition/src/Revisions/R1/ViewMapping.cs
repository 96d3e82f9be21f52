/*
 * Pairs a view mapping kind with its string value.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ViewMapping
	{
		public ViewMappingType ViewMappingType { get; set; }
		public string Value { get; set; }
	}
}
