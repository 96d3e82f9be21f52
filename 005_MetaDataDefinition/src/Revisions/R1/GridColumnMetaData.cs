/*
 * Editable settings of one grid column, offered read-only through IGridColumnMetaData, with
 * hidden, style and value expressions beside plain layout flags.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class GridColumnMetaData : IGridColumnMetaData
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string FieldRef { get; set; }
		/// <summary>
		/// The Localizable attribute is given the names of the FieldRef and Id properties alongside
		/// Header.
		/// </summary>
		[Localizable("FieldRef", "Id")]
		public string Header { get; set; }
		public int Width { get; set; }
		public GridColumnAlignment Alignment { get; set; }
		public bool NotGroupedBy { get; set; }
		public bool NotSortable { get; set; }
		public bool AllowTips { get; set; }
		public bool WordWrap { get; set; }
		public int FollowGridResize { get; set; }
		public string ColumnRenderer { get; set; }
		public string LinkColumnConfig { get; set; }
		public ExpressionMetaData HiddenExpression { get; set; }
		public string FormattingExpr { get; set; }
		public ExpressionMetaData StyleExpression { get; set; }
		public ExpressionMetaData ValueExpression { get; set; }

		/// <summary>
		/// Each expression is returned as the class instance itself, typed as IExpressionMetaData;
		/// an unset expression stays null.
		/// </summary>
		IExpressionMetaData IGridColumnMetaData.HiddenExpression => HiddenExpression;
		IExpressionMetaData IGridColumnMetaData.StyleExpression => StyleExpression;
		IExpressionMetaData IGridColumnMetaData.ValueExpression => ValueExpression;
	}
}
