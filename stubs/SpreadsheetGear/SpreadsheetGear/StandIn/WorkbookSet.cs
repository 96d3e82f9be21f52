// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.StandIn.WorkbookSet.
using System.Collections.Generic;
using System.IO;

namespace SpreadsheetGear.StandIn
{
	public sealed class WorkbookSet : IWorkbookSet, IWorkbooks
	{
		private readonly List<Workbook> _workbooks = new List<Workbook>();

		public IWorkbooks Workbooks
		{
			get { return this; }
		}

		public int Count
		{
			get { return _workbooks.Count; }
		}

		public IWorkbook Add()
		{
			var workbook = new Workbook("Book" + (_workbooks.Count + 1));
			workbook.AddSheet();
			_workbooks.Add(workbook);
			return workbook;
		}

		public IWorkbook OpenFromStream(Stream stream)
		{
			var workbook = SpreadsheetXml.Read(stream);
			_workbooks.Add(workbook);
			return workbook;
		}
	}
}
