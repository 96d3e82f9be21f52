/*
 * Adds no members to IReadOnlyMetaData; it serves only as a shared base type for the interfaces
 * that derive from it.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IReadOnlyMetaDataBrief : IReadOnlyMetaData
	{

	}
}
