// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.StandIn.Worksheet.
using System.Collections.Generic;

namespace SpreadsheetGear.StandIn
{
	public sealed class Worksheet : IWorksheet
	{
		public Worksheet(string name, int index)
		{
			Name = name;
			Index = index;
			CellValues = new SortedDictionary<long, Cell>();
			HiddenRows = new HashSet<int>();
			HiddenColumns = new HashSet<int>();
			Cells = new Range(this, -1, -1);
		}

		public string Name { get; set; }

		public int Index { get; private set; }

		public IRange Cells { get; private set; }

		internal SortedDictionary<long, Cell> CellValues { get; private set; }

		internal HashSet<int> HiddenRows { get; private set; }

		internal HashSet<int> HiddenColumns { get; private set; }

		internal static long Key(int row, int column)
		{
			return ((long)row << 20) | (uint)column;
		}

		internal Cell GetCell(int row, int column, bool create)
		{
			Cell cell;
			if (!CellValues.TryGetValue(Key(row, column), out cell) && create)
			{
				cell = new Cell { Row = row, Column = column };
				CellValues.Add(Key(row, column), cell);
			}

			return cell;
		}
	}
}
