/*
 * Scope values for a quick action, from per item to many-to-many.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum QuickActionScope
	{
		MANY_TO_MANY,
		MANY_TO_ONE,
		PerCollection,
		PerItem
	}
}
