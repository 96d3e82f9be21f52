/*
 * Stores a tree definition with its root nodes and revision data, as a metadata type keyed on Id.
 * Read-only callers see Roots as an IReadOnlyList.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_treeMeta", "Id")]
	public class TreeMetaData : IMetaData, ITreeMetaData
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public List<TreeNode> Roots { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IReadOnlyList<TreeNode> ITreeMetaData.Roots => Roots;

		/// <summary>
		/// MemberwiseClone makes a shallow copy, so the clone shares the Roots list and every node
		/// in it.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
