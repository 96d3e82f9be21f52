/*
 * Quick action contract with child table, relationship path and read-only field values.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IUpdateObjectActionMetaData : IQuickActionMetaData
	{
		string ChildTableRef { get; }
		string RelationshipPath { get; }
		IReadOnlyList<IFieldValue> FieldValues { get; }
	}
}
