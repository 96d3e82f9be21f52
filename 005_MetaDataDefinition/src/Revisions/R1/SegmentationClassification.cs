/*
 * An enum whose only value is None, its zero and default value.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum SegmentationClassification
	{
		None
	}
}
