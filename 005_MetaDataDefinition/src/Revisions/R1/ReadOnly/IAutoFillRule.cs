/*
 * Read-only auto-fill rule: an expression plus switches for disabling, cascading and filling only
 * empty values.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IAutoFillRule
	{
		string Name { get; }
		string Description { get; }
		bool Disable { get; }
		IExpressionMetaData AutoFillExpression { get; }
		bool Cascade { get; }
		bool OnlyEmpty { get; }
		object Clone();
	}
}
