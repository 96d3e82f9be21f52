// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.IComment.
namespace SpreadsheetGear
{
	public interface IComment
	{
		string Text { get; set; }
	}
}
