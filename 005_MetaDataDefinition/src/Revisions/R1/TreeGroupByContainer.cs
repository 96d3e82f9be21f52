/*
 * Carries the settings of a tree node tied to a table reference and a group-by field, with a
 * display expression, fetched fields and an aggregate mapping.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class TreeGroupByContainer : TreeNode, ITreeContainer
	{
		public ExpressionMetaData DisplayName { get; set; }
		public List<TreeFetchFieldMapping> FetchFields { get; set; }
		public string TableRef { get; set; }
		public string GroupByField { get; set; }
		public TreeFetchFieldMapping Aggregate { get; set; }

		/// <summary>
		/// ITreeContainer sees the same list read-only, and sees null when FetchFields is null.
		/// </summary>
		IReadOnlyList<TreeFetchFieldMapping> ITreeContainer.FetchFields => FetchFields;
	}
}
