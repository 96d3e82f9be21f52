// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.StandIn.SpreadsheetXml.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SpreadsheetGear.StandIn
{
	/// <summary>
	/// Reads and writes the XML Spreadsheet 2003 format (which Excel opens) and plain delimited text.
	/// </summary>
	public static class SpreadsheetXml
	{
		private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";

		public static void Write(Workbook workbook, Stream stream)
		{
			var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, CloseOutput = false };
			using (var writer = XmlWriter.Create(stream, settings))
			{
				writer.WriteStartDocument();
				writer.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
				writer.WriteStartElement("ss", "Workbook", Ss);
				foreach (var sheet in workbook.SheetList)
				{
					WriteSheet(writer, sheet);
				}

				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}

		private static void WriteSheet(XmlWriter writer, Worksheet sheet)
		{
			writer.WriteStartElement("Worksheet", Ss);
			writer.WriteAttributeString("Name", Ss, sheet.Name ?? string.Empty);
			writer.WriteStartElement("Table", Ss);
			var lastColumn = sheet.CellValues.Values.Select(c => c.Column).Concat(sheet.HiddenColumns).DefaultIfEmpty(-1).Max();
			for (var column = 0; column <= lastColumn; column++)
			{
				writer.WriteStartElement("Column", Ss);
				writer.WriteAttributeString("Index", Ss, (column + 1).ToString(CultureInfo.InvariantCulture));
				if (sheet.HiddenColumns.Contains(column))
				{
					writer.WriteAttributeString("Hidden", Ss, "1");
				}

				writer.WriteEndElement();
			}

			var rows = sheet.CellValues.Values.Select(c => c.Row).Concat(sheet.HiddenRows).Distinct().OrderBy(r => r);
			foreach (var row in rows)
			{
				writer.WriteStartElement("Row", Ss);
				writer.WriteAttributeString("Index", Ss, (row + 1).ToString(CultureInfo.InvariantCulture));
				if (sheet.HiddenRows.Contains(row))
				{
					writer.WriteAttributeString("Hidden", Ss, "1");
				}

				foreach (var cell in sheet.CellValues.Values.Where(c => c.Row == row).OrderBy(c => c.Column))
				{
					writer.WriteStartElement("Cell", Ss);
					writer.WriteAttributeString("Index", Ss, (cell.Column + 1).ToString(CultureInfo.InvariantCulture));
					if (cell.Value != null)
					{
						var isNumber = cell.Value is int || cell.Value is long || cell.Value is double || cell.Value is decimal || cell.Value is float;
						writer.WriteStartElement("Data", Ss);
						writer.WriteAttributeString("Type", Ss, isNumber ? "Number" : "String");
						writer.WriteString(Convert.ToString(cell.Value, CultureInfo.InvariantCulture));
						writer.WriteEndElement();
					}

					if (cell.CommentText != null)
					{
						writer.WriteStartElement("Comment", Ss);
						writer.WriteElementString("Data", Ss, cell.CommentText);
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}

			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		/// <summary>
		/// Only XML Spreadsheet 2003 is read here, so OpenFromStream fails on the binary .xls and
		/// Open XML .xlsx workbooks that SpreadsheetGear opens.
		/// </summary>
		public static Workbook Read(Stream stream)
		{
			var document = XDocument.Load(stream);
			XNamespace ns = Ss;
			var workbook = new Workbook("Book1");
			foreach (var sheetElement in document.Descendants(ns + "Worksheet"))
			{
				var sheet = workbook.AddSheet((string)sheetElement.Attribute(ns + "Name"));
				var table = sheetElement.Element(ns + "Table");
				if (table == null)
				{
					continue;
				}

				var columnIndex = 0;
				foreach (var columnElement in table.Elements(ns + "Column"))
				{
					columnIndex = Index(columnElement, ns, columnIndex);
					if ((string)columnElement.Attribute(ns + "Hidden") == "1")
					{
						sheet.HiddenColumns.Add(columnIndex);
					}

					columnIndex++;
				}

				var rowIndex = 0;
				foreach (var rowElement in table.Elements(ns + "Row"))
				{
					rowIndex = Index(rowElement, ns, rowIndex);
					if ((string)rowElement.Attribute(ns + "Hidden") == "1")
					{
						sheet.HiddenRows.Add(rowIndex);
					}

					var cellIndex = 0;
					foreach (var cellElement in rowElement.Elements(ns + "Cell"))
					{
						cellIndex = Index(cellElement, ns, cellIndex);
						var data = cellElement.Element(ns + "Data");
						var comment = cellElement.Element(ns + "Comment");
						if (data != null || comment != null)
						{
							var cell = sheet.GetCell(rowIndex, cellIndex, true);
							if (data != null)
							{
								cell.Value = (string)data.Attribute(ns + "Type") == "Number"
									? (object)double.Parse(data.Value, CultureInfo.InvariantCulture)
									: data.Value;
							}

							if (comment != null)
							{
								cell.CommentText = comment.Value;
							}
						}

						cellIndex++;
					}

					rowIndex++;
				}
			}

			if (workbook.Count == 0)
			{
				workbook.AddSheet();
			}

			return workbook;
		}

		public static void WriteText(Workbook workbook, Stream stream, char separator)
		{
			var sheet = workbook.SheetList.FirstOrDefault();
			// UnicodeText is written as UTF-8 without a byte order mark here, whereas
			// SpreadsheetGear writes that format as UTF-16 text.
			var writer = new StreamWriter(stream, new UTF8Encoding(false));
			if (sheet != null)
			{
				foreach (var row in sheet.CellValues.Values.GroupBy(c => c.Row).OrderBy(g => g.Key))
				{
					var cells = row.ToDictionary(c => c.Column);
					var last = cells.Keys.Max();
					var fields = Enumerable.Range(0, last + 1).Select(i =>
					{
						Cell cell;
						var text = cells.TryGetValue(i, out cell) && cell.Value != null ? Convert.ToString(cell.Value, CultureInfo.InvariantCulture) : string.Empty;
						return text.IndexOfAny(new[] { separator, '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
					});
					writer.WriteLine(string.Join(separator.ToString(), fields));
				}
			}

			writer.Flush();
		}

		private static int Index(XElement element, XNamespace ns, int current)
		{
			var attribute = (string)element.Attribute(ns + "Index");
			int index;
			return attribute != null && int.TryParse(attribute, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) ? index - 1 : current;
		}
	}
}
