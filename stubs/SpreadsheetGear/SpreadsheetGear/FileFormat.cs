// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.FileFormat.
namespace SpreadsheetGear
{
	public enum FileFormat
	{
		Excel8,
		OpenXMLWorkbook,
		CSV,
		UnicodeText
	}
}
