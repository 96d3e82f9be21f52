// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.StandIn.Range.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SpreadsheetGear.StandIn
{
	public sealed class Range : IRange
	{
		private readonly Worksheet _sheet;

		public Range(Worksheet sheet, int row, int column)
		{
			_sheet = sheet;
			Row = row;
			Column = column;
		}

		public IRange this[int row, int column]
		{
			get { return new Range(_sheet, Row < 0 ? row : Row + row, Column < 0 ? column : Column + column); }
		}

		public int Row { get; private set; }

		public int Column { get; private set; }

		/// <summary>
		/// Formula only stores and returns the cell's value as text, so a string such as "=A1+1" is
		/// kept as that text and never calculated, whereas SpreadsheetGear evaluates formulas.
		/// </summary>
		public string Formula
		{
			get
			{
				var value = Value;
				return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
			}

			set
			{
				Value = value;
			}
		}

		public object Value
		{
			get
			{
				var cell = IsCell ? _sheet.GetCell(Row, Column, false) : null;
				return cell == null ? null : cell.Value;
			}

			set
			{
				RequireCell();
				var cell = _sheet.GetCell(Row, Column, true);
				cell.Value = value is string && ((string)value).Length == 0 ? null : value;
			}
		}

		/// <summary>
		/// Text is the value in invariant culture with no number format applied, unlike
		/// SpreadsheetGear, where it is the formatted text the cell displays.
		/// </summary>
		public string Text
		{
			get { return Formula; }
		}

		public bool Hidden
		{
			get
			{
				if (Column < 0 && Row >= 0)
				{
					return _sheet.HiddenRows.Contains(Row);
				}

				if (Row < 0 && Column >= 0)
				{
					return _sheet.HiddenColumns.Contains(Column);
				}

				return Row >= 0 && Column >= 0 && (_sheet.HiddenRows.Contains(Row) || _sheet.HiddenColumns.Contains(Column));
			}

			set
			{
				if (Column < 0 && Row >= 0)
				{
					Toggle(_sheet.HiddenRows, Row, value);
				}
				else if (Row < 0 && Column >= 0)
				{
					Toggle(_sheet.HiddenColumns, Column, value);
				}
				else
				{
					throw new InvalidOperationException("Only entire rows or columns can be hidden.");
				}
			}
		}

		public IRange EntireRow
		{
			get { return new Range(_sheet, Row, -1); }
		}

		public IRange EntireColumn
		{
			get { return new Range(_sheet, -1, Column); }
		}

		public IComment Comment
		{
			get
			{
				var cell = IsCell ? _sheet.GetCell(Row, Column, false) : null;
				return cell == null || cell.CommentText == null ? null : cell;
			}
		}

		public IComment AddComment(string text)
		{
			RequireCell();
			var cell = _sheet.GetCell(Row, Column, true);
			cell.CommentText = text;
			return cell;
		}

		private bool IsCell
		{
			get { return Row >= 0 && Column >= 0; }
		}

		private void RequireCell()
		{
			if (!IsCell)
			{
				throw new InvalidOperationException("The range is not a single cell.");
			}
		}

		private static void Toggle(HashSet<int> set, int index, bool hidden)
		{
			if (hidden)
			{
				set.Add(index);
			}
			else
			{
				set.Remove(index);
			}
		}
	}
}
