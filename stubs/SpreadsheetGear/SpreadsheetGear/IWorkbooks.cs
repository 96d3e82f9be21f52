// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.IWorkbooks.
using System.IO;

namespace SpreadsheetGear
{
	public interface IWorkbooks
	{
		int Count { get; }

		IWorkbook Add();

		IWorkbook OpenFromStream(Stream stream);
	}
}
