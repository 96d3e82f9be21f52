/*
 * Read-only grid column bound to a field. It holds header, width, alignment, grouping, sorting,
 * tip and wrap switches, renderer settings, and expressions for hiding, styling and value.
 * FormattingExpr is plain text, not a parsed expression.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IGridColumnMetaData
	{
		string Id { get; }
		string Name { get; }
		string FieldRef { get; }
		string Header { get; }
		int Width { get; }
		GridColumnAlignment Alignment { get; }
		bool NotGroupedBy { get; }
		bool NotSortable { get; }
		bool AllowTips { get; }
		bool WordWrap { get; }
		int FollowGridResize { get; }
		string ColumnRenderer { get; }
		string LinkColumnConfig { get; }
		IExpressionMetaData HiddenExpression { get; }
		string FormattingExpr { get; }
		IExpressionMetaData StyleExpression { get; }
		IExpressionMetaData ValueExpression { get; }
	}
}
