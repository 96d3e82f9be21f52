/*
 * A named tree definition with a description and its root nodes, held as concrete TreeNode
 * objects.
 */
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ITreeMetaData : IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		IReadOnlyList<TreeNode> Roots { get; }
	}
}
