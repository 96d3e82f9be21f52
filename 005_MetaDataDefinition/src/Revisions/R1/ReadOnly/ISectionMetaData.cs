/*
 * A section identified only by its name.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ISectionMetaData
	{
		string Name { get; }
	}
}
