// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.IWorksheet.
namespace SpreadsheetGear
{
	public interface IWorksheet
	{
		string Name { get; set; }

		int Index { get; }

		IRange Cells { get; }
	}
}
