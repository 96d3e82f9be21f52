/*
 * Nested enum naming five kinds of constraint.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public enum ConstraintType
		{
			Object,
			ObjectFilter,
			Otherwise,
			TraversalFilter,
			Where
		}
	}
}
