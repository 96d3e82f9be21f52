/*
 * Kinds of object type change; None sits between the two changes, so default(ObjectTypeChangeType)
 * is CompositeViewToSimple, not None.
 */
namespace MetaDataDefinition
{
	public enum ObjectTypeChangeType
	{
		CompositeViewToSimple,
		None,
		SimpleToCompositeView
	}
}
