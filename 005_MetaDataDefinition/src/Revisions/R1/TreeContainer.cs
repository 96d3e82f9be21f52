/*
 * A tree node that also carries field mappings to fetch, shared unchanged with its read-only
 * interface.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class TreeContainer : TreeNode, ITreeContainer
	{
		public List<TreeFetchFieldMapping> FetchFields { get; set; }

		IReadOnlyList<TreeFetchFieldMapping> ITreeContainer.FetchFields => FetchFields;
	}
}
