/*
 * Links a field to a validator and an id field, under an optional condition. Clone is a shallow
 * copy, so the copy shares the Condition expression object.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ValidatedFieldMetaData : IValidatedFieldMetaData
	{
		public string ValidatorRef { get; set; }
		public string ValidatedIdFieldRef { get; set; }
		public ExpressionMetaData Condition { get; set; }
		public bool IsStateTransition { get; set; }

		IExpressionMetaData IValidatedFieldMetaData.Condition => Condition;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
