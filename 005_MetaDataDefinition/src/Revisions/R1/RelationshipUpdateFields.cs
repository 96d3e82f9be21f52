/*
 * The writable implementation of IRelationshipUpdateFields, with a settable property for each of
 * its five members.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RelationshipUpdateFields : IRelationshipUpdateFields
	{
		public string LeftField { get; set; }
		public string RightField { get; set; }
		public string RightValue { get; set; }
		public bool PreserveUserEdits { get; set; }
		public bool PushValueOnlyWhenTargetEmpty { get; set; }
	}
}
