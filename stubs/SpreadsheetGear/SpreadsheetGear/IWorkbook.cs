// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.IWorkbook.
using System.IO;

namespace SpreadsheetGear
{
	public interface IWorkbook
	{
		string Name { get; set; }

		IWorksheets Worksheets { get; }

		ISheets Sheets { get; }

		void SaveToStream(Stream stream, FileFormat fileFormat);
	}
}
