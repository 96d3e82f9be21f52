/*
 * Read-only rule on one field: name, description, disable switch and expression.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldRule
	{
		string Name { get; }
		string FieldName { get; }
		string Description { get; }
		bool Disable { get; }
		IExpressionMetaData Expression { get; }
	}
}
