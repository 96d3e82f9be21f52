/*
 * Carries a tree node that links to a referenced table through RelationshipKey and
 * ParentIdProperty. It is exposed through both the container and relationship-container read-only
 * interfaces.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class TreeRelationshipContainer : TreeNode, ITreeContainer, ITreeRelationshipContainer
	{
		public ExpressionMetaData DisplayName { get; set; }
		public List<TreeFetchFieldMapping> FetchFields { get; set; }
		public string TableRef { get; set; }
		public string RelationshipKey { get; set; }
		public string ParentIdProperty { get; set; }

		IReadOnlyList<TreeFetchFieldMapping> ITreeContainer.FetchFields => FetchFields;
	}
}
