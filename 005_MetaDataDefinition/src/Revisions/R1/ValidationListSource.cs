/*
 * Kinds of source a validation list can draw its values from.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum ValidationListSource
	{
		Bo,
		ObjectQuery,
		StaticValidationDefinition,
		ValidationProvider,
		Distinct,
		NamedValidationListForTable
	}
}
