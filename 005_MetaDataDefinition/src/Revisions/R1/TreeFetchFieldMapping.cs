/*
 * Maps a target field to its source, given either as literal text or as an expression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class TreeFetchFieldMapping
	{
		public TreeFetchFieldMapping()
		{
		}

		public TreeFetchFieldMapping(string targetField)
		{
			TargetField = targetField;
		}

		/// <summary>
		/// Keeps the literal twice, as LiteralValue and wrapped in a one-node expression, so
		/// readers of either member see the value.
		/// </summary>
		public TreeFetchFieldMapping(string targetField, string literalValue)
		{
			TargetField = targetField;
			LiteralValue = literalValue;
			SourceExpression = new ExpressionMetaData(new ExpressionMetaData.LiteralNode { Value = literalValue });
		}

		/// <summary>
		/// LiteralValue stays null here, and the expression alone is the source.
		/// </summary>
		public TreeFetchFieldMapping(string targetField, ExpressionMetaData sourceExpression)
		{
			TargetField = targetField;
			SourceExpression = sourceExpression;
		}

		public string TargetField { get; set; }
		public string LiteralValue { get; set; }
		public ExpressionMetaData SourceExpression { get; set; }
	}
}
