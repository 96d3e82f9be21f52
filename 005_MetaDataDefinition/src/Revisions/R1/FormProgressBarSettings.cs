/*
 * Fifteen expressions for a progress bar: breach time and breach passed, clock state, created
 * time, date-time and passed expressions for each of L1, L2 and L3, On expressions for L1 and L2,
 * and cellColor, cellsFilled and cellsTotal.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormProgressBarSettings
	{
		public ExpressionMetaData BreachDateTimeExpression { get; set; }
		public ExpressionMetaData BreachPassedExpression { get; set; }
		public ExpressionMetaData ClockStateExpression { get; set; }
		public ExpressionMetaData CreatedDateTimeExpression { get; set; }
		public ExpressionMetaData L1DateTimeExpression { get; set; }
		public ExpressionMetaData L1OnExpression { get; set; }
		public ExpressionMetaData L1PassedExpression { get; set; }
		public ExpressionMetaData L2DateTimeExpression { get; set; }
		public ExpressionMetaData L2OnExpression { get; set; }
		public ExpressionMetaData L2PassedExpression { get; set; }
		public ExpressionMetaData L3DateTimeExpression { get; set; }
		public ExpressionMetaData L3PassedExpression { get; set; }
		public ExpressionMetaData cellColorExpression { get; set; }
		public ExpressionMetaData cellsFilledExpression { get; set; }
		public ExpressionMetaData cellsTotalExpression { get; set; }
	}
}
