/*
 * Opens the file with the ACE OLE DB provider, takes the first table in the provider's schema
 * list, and copies each row into a RawObject keyed by column name. The whole sheet is read into a
 * list before Read returns, so the connection is closed before any upload starts. Subclasses
 * change the file format only through ExtendedProperties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace GBU
{
    // Reads the first worksheet of an Excel file through the ACE OLE DB provider (first row = field names).
    public class XlsOledbDataProcessor : DataProcessor
    {
        public XlsOledbDataProcessor(string name)
            : base(name)
        {
        }

        protected virtual string ExtendedProperties
        {
            // HDR=YES takes the column names from the first row, and IMEX=1 asks the provider to
            // read columns of mixed types as text.
            get { return "Excel 8.0;HDR=YES;IMEX=1"; }
        }

        public override IEnumerable<RawObject> Read(string fileName)
        {
            var connectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=\"{1}\"", fileName, ExtendedProperties);
            var rows = new List<RawObject>();
            using (var connection = new OleDbConnection(connectionString))
            {
                connection.Open();
                var sheets = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                if (sheets == null || sheets.Rows.Count == 0)
                    return rows;
                var sheet = Convert.ToString(sheets.Rows[0]["TABLE_NAME"]);

                using (var command = connection.CreateCommand())
                {
                    // Doubling each ']' keeps a sheet name that contains ']' inside the bracketed
                    // identifier.
                    command.CommandText = string.Format("SELECT * FROM [{0}]", sheet.Replace("]", "]]"));
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var raw = new RawObject();
                            for (var i = 0; i < reader.FieldCount; i++)
                                raw.Fields[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            rows.Add(raw);
                        }
                    }
                }
            }
            return rows;
        }
    }
}
