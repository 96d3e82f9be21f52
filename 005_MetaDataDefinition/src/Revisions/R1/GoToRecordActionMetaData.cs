/*
 * Quick action holding a target table, a field name and value, a create-new-record flag and
 * default field values, whose list starts null.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class GoToRecordActionMetaData : QuickActionMetaData
	{
		public string TargetTableRef { get; set; }
		public string FieldName { get; set; }
		public string FieldValue { get; set; }
		public bool CreateNewRecord { get; set; }
		public List<FieldValue> DefaultRecordValues { get; set; }
	}
}
