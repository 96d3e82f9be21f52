/*
 * A FieldRule with an IsDeleted flag added.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FieldOverrideRule : FieldRule, IFieldOverrideRule
	{
		public bool IsDeleted { get; set; }
	}
}
