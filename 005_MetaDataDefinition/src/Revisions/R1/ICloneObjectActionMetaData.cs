/*
 * Quick action contract that adds read-only lists of field values and relationship values.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ICloneObjectActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<IFieldValue> FieldValues { get; }
		IReadOnlyList<RelationshipValue> RelationshipValues { get; }
	}
}
