/*
 * A quick action that inserts a child object: it names the child table, the relationship tag to
 * link through, and the field values to set.
 */
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IInsertChildObjectActionMetaData : IQuickActionMetaData
	{
		string ChildTableRef { get; }
		string RelationshipTag { get; }
		IReadOnlyList<IFieldValue> FieldValues { get; }
	}
}
