/*
 * A quick action that carries field values and relationship values as mutable lists; the read-only
 * interface returns those same list objects, typed as read-only lists.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class CloneObjectActionMetaData : QuickActionMetaData, ICloneObjectActionMetaData, IFieldValuesList
	{
		public List<FieldValue> FieldValues { get; set; }
		public List<RelationshipValue> RelationshipValues { get; set; }

		IReadOnlyList<IFieldValue> ICloneObjectActionMetaData.FieldValues => FieldValues;
		IReadOnlyList<RelationshipValue> ICloneObjectActionMetaData.RelationshipValues => RelationshipValues;
	}
}
