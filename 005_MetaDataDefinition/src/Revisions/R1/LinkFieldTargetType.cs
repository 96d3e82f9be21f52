/*
 * Kinds of target that a link field's metadata can name.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum LinkFieldTargetType
	{
		Composite,
		CompositeById,
		Database,
		specificType
	}
}
