/*
 * Carries a tree node with only a display expression and fetched fields, exposed read-only to
 * ITreeContainer callers.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class TreeLiteralContainer : TreeNode, ITreeContainer
	{
		public ExpressionMetaData DisplayName { get; set; }
		public List<TreeFetchFieldMapping> FetchFields { get; set; }

		IReadOnlyList<TreeFetchFieldMapping> ITreeContainer.FetchFields => FetchFields;
	}
}
