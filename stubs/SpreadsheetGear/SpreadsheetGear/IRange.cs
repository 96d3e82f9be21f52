// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.IRange.
namespace SpreadsheetGear
{
	public interface IRange
	{
		IRange this[int row, int column] { get; }

		int Row { get; }

		int Column { get; }

		string Formula { get; set; }

		object Value { get; set; }

		string Text { get; }

		bool Hidden { get; set; }

		IRange EntireRow { get; }

		IRange EntireColumn { get; }

		IComment Comment { get; }

		IComment AddComment(string text);
	}
}
