/*
 * A named regular-expression check on one field, with a message and a flag that disables it.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRegExValidationRule
	{
		string Name { get; }
		string FieldName { get; }
		string Description { get; }
		bool Disable { get; }
		string Expression { get; }
		string Message { get; }
	}
}
