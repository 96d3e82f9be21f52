/*
 * An expression-driven value for a field, with its source text and an overwrite switch.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldValue
	{
		string FieldName { get; }
		IExpressionMetaData Expression { get; }
		string ExpressionText { get; }
		bool Overwrite { get; }
	}
}
