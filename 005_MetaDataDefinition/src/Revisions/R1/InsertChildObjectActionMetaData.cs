/*
 * Quick action giving a child table, a relationship tag and field values, whose list starts null
 * and is handed out as-is to the read-only interface.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class InsertChildObjectActionMetaData : QuickActionMetaData, IInsertChildObjectActionMetaData, IFieldValuesList, IChildTableRefMetaData
	{
		public string ChildTableRef { get; set; }
		public string RelationshipTag { get; set; }
		public List<FieldValue> FieldValues { get; set; }

		IReadOnlyList<IFieldValue> IInsertChildObjectActionMetaData.FieldValues => FieldValues;
	}
}
