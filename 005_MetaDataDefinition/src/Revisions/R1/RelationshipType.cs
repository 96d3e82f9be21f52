/*
 * An enum that declares no named values; any value of it, such as the default 0, has no name.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum RelationshipType
	{
	}
}
