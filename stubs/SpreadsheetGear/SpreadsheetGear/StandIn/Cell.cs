// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.StandIn.Cell.
namespace SpreadsheetGear.StandIn
{
	public sealed class Cell : IComment
	{
		public int Row { get; set; }

		public int Column { get; set; }

		public object Value { get; set; }

		public string CommentText { get; set; }

		string IComment.Text
		{
			get { return CommentText; }
			set { CommentText = value; }
		}
	}
}
