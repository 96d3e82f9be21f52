// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.IWorksheets.
using System.Collections.Generic;

namespace SpreadsheetGear
{
	public interface IWorksheets : IEnumerable<IWorksheet>
	{
		int Count { get; }

		IWorksheet this[int index] { get; }

		IWorksheet this[string name] { get; }

		IWorksheet Add();
	}
}
