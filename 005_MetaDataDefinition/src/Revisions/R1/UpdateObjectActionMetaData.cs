/*
 * Quick action naming a child table and a relationship path, with the field values to set.
 * Read-only callers see FieldValues as IFieldValue items.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class UpdateObjectActionMetaData : QuickActionMetaData, IUpdateObjectActionMetaData, IFieldValuesList, IChildTableRefMetaData
	{
		public string ChildTableRef { get; set; }
		public string RelationshipPath { get; set; }
		public List<FieldValue> FieldValues { get; set; }

		IReadOnlyList<IFieldValue> IUpdateObjectActionMetaData.FieldValues => FieldValues;
	}
}
