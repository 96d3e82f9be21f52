/*
 * Links a field to a validator, with a condition and a state-transition flag; Clone returns
 * object.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IValidatedFieldMetaData
	{
		string ValidatorRef { get; }
		string ValidatedIdFieldRef { get; }
		IExpressionMetaData Condition { get; }
		bool IsStateTransition { get; }
		object Clone();
	}
}
