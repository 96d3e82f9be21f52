/*
 * Quick action with only a FieldValues list, starting null and shared as-is with the read-only
 * interface.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class InventoryManagerActionMetaData : QuickActionMetaData, IInventoryManagerActionMetaData, IFieldValuesList
	{
		public List<FieldValue> FieldValues { get; set; }

		IReadOnlyList<IFieldValue> IInventoryManagerActionMetaData.FieldValues => FieldValues;
	}
}
