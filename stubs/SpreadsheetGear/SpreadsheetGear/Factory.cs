// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.Factory.
using SpreadsheetGear.StandIn;

namespace SpreadsheetGear
{
	public static class Factory
	{
		public static IWorkbookSet GetWorkbookSet()
		{
			return new WorkbookSet();
		}

		public static IWorkbook GetWorkbook()
		{
			return GetWorkbookSet().Workbooks.Add();
		}
	}
}
