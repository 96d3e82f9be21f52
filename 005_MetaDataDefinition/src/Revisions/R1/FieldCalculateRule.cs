/*
 * Rule for calculating a field's value, with a description, a CalculatedType, an expression and a
 * flag to recalculate on load.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FieldCalculateRule : IFieldCalculateRule, System.ICloneable
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public CalculatedType Calculated { get; set; }
		public bool RecalculateOnLoad { get; set; }
		public ExpressionMetaData CalculatedExpression { get; set; }

		IExpressionMetaData IFieldCalculateRule.CalculatedExpression => CalculatedExpression;

		/// <summary>
		/// Shallow copy, so the clone shares the same CalculatedExpression object with the
		/// original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
