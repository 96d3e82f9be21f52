/*
 * Editable auto-fill rule, also exposed as IAutoFillRule.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class AutoFillRule : IAutoFillRule
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public bool Disable { get; set; }
		public ExpressionMetaData AutoFillExpression { get; set; }
		public bool Cascade { get; set; }
		public bool OnlyEmpty { get; set; }

		IExpressionMetaData IAutoFillRule.AutoFillExpression => AutoFillExpression;

		/// <summary>
		/// MemberwiseClone is shallow, so the clone shares the same AutoFillExpression object.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
