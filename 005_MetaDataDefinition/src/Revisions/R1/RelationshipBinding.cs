/*
 * The ways a relationship can bind its two ends.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum RelationshipBinding
	{
		ByReference,
		Cascade2Child,
		Contains,
		Dependent,
		Independent,
		RecId,
		Record,
		Strong,
		TightBinding,
		Tag,
		Loose,
		Parent
	}
}
