/*
 * Value to assign to a named field, held as an expression and its text, with Overwrite and the
 * target's type, length and HTML flag.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FieldValue : IFieldValue
	{
		public string FieldName { get; set; }
		public ExpressionMetaData Expression { get; set; }
		public string ExpressionText { get; set; }
		public bool Overwrite { get; set; }
		public string FieldType { get; set; }
		public int FieldLength { get; set; }
		public bool IsHtml { get; set; }

		IExpressionMetaData IFieldValue.Expression => Expression;

		public object Clone()
		{
			return MemberwiseClone();
		}

		/// <summary>
		/// Returns ExpressionText unchanged; Expression is not evaluated.
		/// </summary>
		public object GetValue()
		{
			return ExpressionText;
		}
	}
}
