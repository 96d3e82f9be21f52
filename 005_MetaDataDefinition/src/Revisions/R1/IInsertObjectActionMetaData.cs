/*
 * Quick action contract with a child table reference and read-only field values;
 * InsertObjectActionMetaData implements it.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IInsertObjectActionMetaData : IQuickActionMetaData
	{
		string ChildTableRef { get; }
		IReadOnlyList<IFieldValue> FieldValues { get; }
	}
}
