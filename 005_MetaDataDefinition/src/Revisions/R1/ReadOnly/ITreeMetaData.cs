using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ITreeMetaData : IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		IReadOnlyList<TreeNode> Roots { get; }
	}
}
