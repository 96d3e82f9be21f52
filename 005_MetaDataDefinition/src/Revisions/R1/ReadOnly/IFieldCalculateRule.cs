/*
 * Read-only rule computing a field from an expression, with its calculation type and whether to
 * recalculate on load.
 */
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldCalculateRule
	{
		string Name { get; }
		string Description { get; }
		CalculatedType Calculated { get; }
		bool RecalculateOnLoad { get; }
		IExpressionMetaData CalculatedExpression { get; }
	}
}
