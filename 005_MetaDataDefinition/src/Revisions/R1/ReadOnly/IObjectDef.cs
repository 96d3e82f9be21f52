/*
 * An empty marker interface; implementing it adds a type tag and no members.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IObjectDef
	{
	}
}
