/*
 * Validation state of an expression; the enum's default value is NotValidated.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public enum ExpressionValidationStatus
	{
		NotValidated,
		Ok,
		Warning,
		Error
	}
}
