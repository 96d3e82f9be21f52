// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.ISheets.
namespace SpreadsheetGear
{
	public interface ISheets
	{
		int Count { get; }
	}
}
