/*
 * Like the child insert action but without a relationship tag: a child table reference and field
 * values, whose list starts null.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class InsertObjectActionMetaData : QuickActionMetaData, IInsertObjectActionMetaData, IFieldValuesList, IChildTableRefMetaData
	{
		public string ChildTableRef { get; set; }
		public List<FieldValue> FieldValues { get; set; }

		IReadOnlyList<IFieldValue> IInsertObjectActionMetaData.FieldValues => FieldValues;
	}
}
