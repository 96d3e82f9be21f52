/*
 * Two origins for an index, Changed being the default value 0.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum IndexOrigin
	{
		Changed,
		System
	}
}
