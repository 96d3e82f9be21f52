/*
 * Three alignments for a grid column, Left being the default value 0.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum GridColumnAlignment
	{
		Left,
		Center,
		Right
	}
}
