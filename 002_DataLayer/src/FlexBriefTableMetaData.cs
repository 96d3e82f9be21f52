/*
 * Holds a minimal serializable summary of a table's metadata: its reference, display name and type
 * selector field ref, copied from an ITableMetaData.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer {
	[Serializable]
	public class FlexBriefTableMetaData {
		public string TableRef;

		public string DisplayName;

		[References(typeof(TableMetaData), nameof(TableMetaData.Fields))]
		public string TypeSelectorFieldRef;

		public FlexBriefTableMetaData(ISessionContext context, ITableMetaData meta) {
			this.TableRef = meta.TableRef;
			this.DisplayName = meta.DisplayName;
			this.TypeSelectorFieldRef = meta.TypeSelectorFieldRef;
		}

		/// <summary>
		/// Leaves all three fields null.
		/// </summary>
		public FlexBriefTableMetaData() { }

	}
}
