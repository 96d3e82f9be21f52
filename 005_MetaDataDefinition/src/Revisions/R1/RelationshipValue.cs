/*
 * Holds the field values to set on a child record reached through a relationship tag.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class RelationshipValue
	{
		public string ChildTableRef { get; set; }
		public string Tag { get; set; }
		public List<FieldValue> FieldValues { get; set; }
	}
}
