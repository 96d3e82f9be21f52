/*
 * Read-only workspace metadata that exposes only a name.
 */
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IWorkspaceMetaData : IReadOnlyMetaData
	{
		string Name { get; }
	}
}
