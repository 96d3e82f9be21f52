/*
 * Parses a profile into source-to-target field mappings, then builds the command and the lookup
 * key for each source row. ParseOldProfile reads either an XML profile or a line-based one.
 * CreateCommand turns each value into text and converts the fields listed in DateTimeFields to
 * UTC. GetUniqueKey collects the key fields, and PipelineManager calls both methods for every row
 * and mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using GBU.ServiceApi;

namespace GBU
{
    // Source column -> target field of the business object, with the fields that identify an existing record.
    public class Mapping
    {
        public string Name { get; set; }

        public string TargetObjectName { get; set; }

        public List<string> DateTimeFields { get; set; } = new List<string>();

        public List<FieldMapping> Fields { get; } = new List<FieldMapping>();

        public class FieldMapping
        {
            public string Source { get; set; }

            public string Target { get; set; }

            public bool IsKey { get; set; }

            public bool CaseSensitive { get; set; }
        }

        // Profile: <Mapping><Field Source="Column" Target="Field" Key="true" CaseSensitive="false" /></Mapping>,
        // or one "Column=Field" a line (a leading '*' marks a key field).
        public static Mapping ParseOldProfile(string profile)
        {
            var mapping = new Mapping();
            if (string.IsNullOrWhiteSpace(profile))
                return mapping;

            var text = profile.Trim();
            // Any text that starts with '<' after trimming is parsed as XML, so malformed XML
            // makes XDocument.Parse throw instead of falling back to the line format.
            if (text.StartsWith("<", StringComparison.Ordinal))
            {
                var root = XDocument.Parse(text).Root;
                mapping.Name = (string)root.Attribute("Name");
                mapping.TargetObjectName = (string)root.Attribute("TargetObject");
                // Descendants finds Field elements at any depth. A missing Key or CaseSensitive
                // attribute means false, while text that is not a boolean makes the conversion
                // throw.
                foreach (var field in root.Descendants("Field"))
                {
                    mapping.Fields.Add(new FieldMapping
                    {
                        Source = (string)field.Attribute("Source"),
                        Target = (string)field.Attribute("Target"),
                        IsKey = (bool?)field.Attribute("Key") ?? false,
                        CaseSensitive = (bool?)field.Attribute("CaseSensitive") ?? false
                    });
                }
                return mapping;
            }

            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two parts keeps any later '=' in the target, and lines
                // with no '=' are skipped; for example " *Email = EmailAddress" gives source
                // "Email", target "EmailAddress" and a key flag of true.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                    continue;
                var source = parts[0].Trim();
                var isKey = source.StartsWith("*", StringComparison.Ordinal);
                mapping.Fields.Add(new FieldMapping { Source = source.TrimStart('*').Trim(), Target = parts[1].Trim(), IsKey = isKey });
            }
            return mapping;
        }

        public CommandData CreateCommand(RawObject raw, TimeZoneInfo timeZone)
        {
            var command = new CommandData { TargetObjectName = TargetObjectName };
            var index = 0;
            // Fields with no target, or whose source column is absent from the row, are skipped,
            // and the row lookup ignores case.
            foreach (var field in Fields)
            {
                object value;
                if (string.IsNullOrEmpty(field.Target) || !raw.Fields.TryGetValue(field.Source, out value))
                    continue;
                command.Fields[field.Target] = FormatValue(field.Target, value, timeZone);
                // The index counts only the fields that are added, so FieldsOrder is numbered 0,
                // 1, 2 in mapping order with no gaps when fields are skipped.
                command.FieldsOrder.Add(new CommandFieldOrder { FieldName = field.Target, Index = index++ });
            }
            return command;
        }

        public Dictionary<string, UniqueKeyContainer> GetUniqueKey(RawObject raw)
        {
            var key = new Dictionary<string, UniqueKeyContainer>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in Fields.Where(f => f.IsKey && !string.IsNullOrEmpty(f.Target)))
            {
                object value;
                // A key column missing from the row leaves value null, which Convert.ToString
                // turns into an empty string, so the key field is still sent.
                raw.Fields.TryGetValue(field.Source, out value);
                key[field.Target] = new UniqueKeyContainer { FieldName = field.Target, Value = Convert.ToString(value, CultureInfo.InvariantCulture), CaseSensitive = field.CaseSensitive };
            }
            return key;
        }

        // Date/time fields are sent in UTC; values without a zone are taken in the pipeline's time zone.
        private string FormatValue(string targetField, object value, TimeZoneInfo timeZone)
        {
            if (value == null || value is DBNull)
                return null;
            // Fields not named in DateTimeFields (compared ignoring case) are sent as invariant
            // text, so 1.5 becomes "1.5" whatever the machine culture is.
            if (!DateTimeFields.Contains(targetField, StringComparer.OrdinalIgnoreCase))
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            DateTime date;
            // Text that does not parse as a date is sent unchanged rather than rejected. Text with
            // an offset or a 'Z' parses as a local time, and text with no zone parses as
            // Unspecified.
            if (value is DateTime)
                date = (DateTime)value;
            else if (!DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            // An Unspecified time is read in the pipeline's zone, so 10:00 in a UTC+2 zone becomes
            // 08:00Z. Local times, and Unspecified times when no zone is given, go through
            // ToUniversalTime as machine-local times. A wall time skipped by a daylight-saving
            // change makes ConvertTimeToUtc throw.
            if (date.Kind == DateTimeKind.Unspecified && timeZone != null)
                date = TimeZoneInfo.ConvertTimeToUtc(date, timeZone);
            else
                date = date.ToUniversalTime();
            return date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
