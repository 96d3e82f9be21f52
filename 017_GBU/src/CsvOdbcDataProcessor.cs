/*
 * Reads a delimited text file as RawObject rows. The first record supplies the field names, and
 * each later record fills one RawObject by column position. ReadRecord parses records character by
 * character, so quoted values may span line breaks. The file is opened lazily when enumeration
 * starts and closed when it ends or is disposed.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GBU
{
    // Comma separated file with a header line; the configuration, when given, is the delimiter.
    public class CsvOdbcDataProcessor : DataProcessor
    {
        private readonly char delimiter;

        public CsvOdbcDataProcessor(string name)
            : this(name, null)
        {
        }

        public CsvOdbcDataProcessor(string name, string configuration)
            : base(name)
        {
            delimiter = ParseDelimiter(configuration);
        }

        public override IEnumerable<RawObject> Read(string fileName)
        {
            // Reads as UTF-8 unless a byte order mark names another encoding.
            using (var reader = new StreamReader(fileName, Encoding.UTF8, true))
            {
                var header = ReadRecord(reader);
                if (header == null)
                    yield break;
                List<string> values;
                while ((values = ReadRecord(reader)) != null)
                {
                    // A blank line parses to one empty value and is skipped; a line holding only
                    // spaces is not blank and becomes a row.
                    if (values.Count == 1 && values[0].Length == 0)
                        continue;
                    var raw = new RawObject();
                    for (var i = 0; i < header.Count; i++)
                        raw.Fields[header[i].Trim()] = i < values.Count ? values[i] : null;
                    yield return raw;
                }
            }
        }

        private static char ParseDelimiter(string configuration)
        {
            if (string.IsNullOrEmpty(configuration))
                return ',';
            var value = configuration.Trim();
            // The configuration text "\t" (a backslash and a t) or "tab" in any case selects a
            // tab.
            if (value == "\\t" || value.Equals("tab", System.StringComparison.OrdinalIgnoreCase))
                return '\t';
            // Any other single character is used as given, for example ";", while longer text such
            // as "||" falls back to a comma.
            return value.Length == 1 ? value[0] : ',';
        }

        // One record; quoted values may contain delimiters, doubled quotes and line breaks.
        private List<string> ReadRecord(TextReader reader)
        {
            // At end of file there is no record, so a file ending with a line break yields no
            // extra empty row.
            if (reader.Peek() < 0)
                return null;
            var values = new List<string>();
            var value = new StringBuilder();
            var quoted = false;
            int c;
            while ((c = reader.Read()) >= 0)
            {
                var ch = (char)c;
                if (quoted)
                {
                    if (ch == '"')
                    {
                        // Inside quotes a doubled quote becomes one literal quote, so "a""b" reads
                        // as a"b.
                        if (reader.Peek() == '"')
                        {
                            value.Append('"');
                            reader.Read();
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        value.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    // A quote opens quoting even in mid-value and is not kept, so ab"c,d"e reads
                    // as the single value abc,de.
                    quoted = true;
                }
                else if (ch == delimiter)
                {
                    values.Add(value.ToString());
                    value.Clear();
                }
                else if (ch == '\r' || ch == '\n')
                {
                    // Outside quotes, CR, LF and CRLF each end a record; inside quotes they become
                    // part of the value.
                    if (ch == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else
                {
                    value.Append(ch);
                }
            }
            // The value in progress is always added, so a line with n delimiters yields n+1
            // values, even without a final line break.
            values.Add(value.ToString());
            return values;
        }
    }
}
