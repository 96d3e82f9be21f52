// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.StandIn.Workbook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpreadsheetGear.StandIn
{
	public sealed class Workbook : IWorkbook, IWorksheets, ISheets
	{
		private readonly List<Worksheet> _sheets = new List<Worksheet>();

		public Workbook(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		public IWorksheets Worksheets
		{
			get { return this; }
		}

		public ISheets Sheets
		{
			get { return this; }
		}

		public int Count
		{
			get { return _sheets.Count; }
		}

		internal IList<Worksheet> SheetList
		{
			get { return _sheets; }
		}

		public IWorksheet this[int index]
		{
			get { return _sheets[index]; }
		}

		public IWorksheet this[string name]
		{
			get { return _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public IWorksheet Add()
		{
			return AddSheet();
		}

		internal Worksheet AddSheet(string name = null)
		{
			var sheet = new Worksheet(name ?? NextSheetName(), _sheets.Count);
			_sheets.Add(sheet);
			return sheet;
		}

		public void SaveToStream(Stream stream, FileFormat fileFormat)
		{
			if (fileFormat == FileFormat.CSV || fileFormat == FileFormat.UnicodeText)
			{
				SpreadsheetXml.WriteText(this, stream, fileFormat == FileFormat.CSV ? ',' : '\t');
				return;
			}

			// Excel8 and OpenXMLWorkbook both produce SpreadsheetML 2003 XML here, unlike
			// SpreadsheetGear, which writes a binary .xls file or an .xlsx package for them.
			SpreadsheetXml.Write(this, stream);
		}

		public IEnumerator<IWorksheet> GetEnumerator()
		{
			return _sheets.Cast<IWorksheet>().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private string NextSheetName()
		{
			var number = _sheets.Count + 1;
			while (this["Sheet" + number] != null)
			{
				number++;
			}

			return "Sheet" + number;
		}
	}
}
