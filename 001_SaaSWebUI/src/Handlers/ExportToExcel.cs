/*
 * Exports the grid named in the request, with its search applied and without paging, as CSV, XML
 * or a spreadsheet. GridData2 builds the query and its column list. WriteReport reads every row
 * into memory while its connection is open, then clears the response and writes the chosen format.
 * FormatValue and ToCsvLine turn values into culture-independent, correctly quoted text for the
 * two text formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using DataLayer;
using SpreadsheetGear;

namespace SaaS.WebUI.Handlers
{
    /// <summary>
    /// Writes grid and search data to a spreadsheet file in the response.
    /// </summary>
    public static class ExportToExcel
    {
        /// <summary>
        /// GetExportType matches the request's def value against these names, ignoring case.
        /// </summary>
        public enum Operation
        {
            EXCEL,
            CrossDef,
            CSV
        }

        /// <summary>
        /// The operation named by the request's "def" parameter; a spreadsheet export when it names none.
        /// </summary>
        public static Operation GetExportType(string def)
        {
            Operation operation;
            // Surrounding blanks are trimmed before parsing. So " csv " gives CSV, while null,
            // blank or an unknown name such as "pdf" gives EXCEL. Enum.TryParse also accepts a
            // number, so "1" gives CrossDef.
            return !string.IsNullOrWhiteSpace(def) && Enum.TryParse(def.Trim(), true, out operation) ? operation : Operation.EXCEL;
        }

        /// <summary>
        /// The format is chosen by exportType. CSV and XML are written as text, and every other
        /// value becomes a workbook: XLSX in the Open XML format, anything else in the older binary
        /// Excel format.
        /// </summary>
        public static void WriteReport(HttpContext httpContext, ISessionContext sessionContext, string fileName, ExportType exportType)
        {
            // The rows of the grid that the request names, with its search, as GridDataHandler2 reads them, all pages at once.
            var grid = new GridData2(new GridParams(httpContext.Request.Params, sessionContext), sessionContext);
            var headers = new List<string>();
            var rows = new List<object[]>();
            using (var connection = new Connection(sessionContext))
            {
                ObjectQuery query = grid.GetObjectQuery();
                query.Connection = connection;
                // Only visible columns backed by a query field are exported. Headers and row
                // values come from the same list, so index i always refers to the same column.
                var columns = grid.Columns.Where(c => !c.Hidden && c.Field != null).ToList();
                // A column without a header is labelled by its field reference.
                headers.AddRange(columns.Select(c => c.Header ?? c.FieldRef));
                foreach (Record record in query)
                {
                    // The cast relies on GridData2 filling each column's Field with an
                    // ObjectField.
                    rows.Add(columns.Select(c => record.of[(ObjectField)c.Field].GetValue()).ToArray());
                }
            }

            HttpResponse response = httpContext.Response;
            // Anything already buffered in the response is discarded, so the file is the only
            // content sent.
            response.Clear();
            response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", fileName));
            switch (exportType)
            {
                case ExportType.CSV:
                    response.ContentType = "text/csv";
                    // Text is written as UTF-8, each line ends with CRLF, and the header line
                    // comes first.
                    response.ContentEncoding = Encoding.UTF8;
                    response.Write(ToCsvLine(headers));
                    foreach (object[] row in rows)
                    {
                        response.Write(ToCsvLine(row.Select(FormatValue)));
                    }
                    break;
                case ExportType.XML:
                    response.ContentType = "text/xml";
                    // The UTF-8 encoding here writes no byte-order mark. The output is a Rows
                    // element with one Row per record, and each Row holds one Field element per
                    // header, named by a Name attribute.
                    using (var writer = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    {
                        writer.WriteStartElement("Rows");
                        foreach (object[] row in rows)
                        {
                            writer.WriteStartElement("Row");
                            for (int i = 0; i < headers.Count; i++)
                            {
                                writer.WriteStartElement("Field");
                                writer.WriteAttributeString("Name", headers[i]);
                                writer.WriteString(FormatValue(row[i]));
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    break;
                default:
                    // The first worksheet of a new workbook gets the headers in row 0 and the data
                    // from row 1 on.
                    IWorkbook book = Factory.GetWorkbook();
                    IWorksheet sheet = book.Worksheets[0];
                    for (int i = 0; i < headers.Count; i++)
                    {
                        sheet.Cells[0, i].Value = headers[i];
                    }
                    for (int r = 0; r < rows.Count; r++)
                    {
                        for (int i = 0; i < headers.Count; i++)
                        {
                            // DBNull becomes null, so the cell stays empty instead of holding a
                            // DBNull object.
                            sheet.Cells[r + 1, i].Value = rows[r][i] is DBNull ? null : rows[r][i];
                        }
                    }
                    // Both workbook formats are sent with the same content type. Only the save
                    // format differs.
                    response.ContentType = "application/vnd.ms-excel";
                    book.SaveToStream(response.OutputStream, exportType == ExportType.XLSX ? FileFormat.OpenXMLWorkbook : FileFormat.Excel8);
                    break;
            }
            // Flush sends the buffered file to the client.
            response.Flush();
        }

        /// <summary>
        /// Null and DBNull become empty text. Formattable values use the invariant culture, so a
        /// decimal of 1234.5 is written as "1234.5" on any server.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static string ToCsvLine(IEnumerable<string> values)
        {
            // A value containing a comma, quote, CR or LF is wrapped in quotes, with its inner
            // quotes doubled. For example, a,"b" becomes "a,""b""", while plain values are written
            // as they are.
            return string.Join(",", values.Select(v => v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)) + "\r\n";
        }
    }
}
