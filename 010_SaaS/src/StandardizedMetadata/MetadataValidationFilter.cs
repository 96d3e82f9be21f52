/*
 * Parses a filter string into included and excluded check names and answers whether a given check
 * should run. Names are compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.StandardizedMetadata
{
    public class MetadataValidationFilter
    {
        private readonly HashSet<string> _included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public MetadataValidationFilter(string filters)
        {
            // Entries may be separated by commas, semicolons or pipes. A null or empty string
            // yields no entries, so every check is enabled.
            foreach (var item in (filters ?? string.Empty).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Where(f => f.Length > 0))
            {
                // A leading '!' marks an exclusion; for example "A;!B" includes A and excludes B.
                if (item.StartsWith("!"))
                {
                    _excluded.Add(item.Substring(1));
                }
                else
                {
                    _included.Add(item);
                }
            }
        }

        public bool IsEnabled(string checkName)
        {
            // Exclusion wins over inclusion. An empty include set enables every name not excluded,
            // so "!B" enables A but not B.
            return !_excluded.Contains(checkName) && (_included.Count == 0 || _included.Contains(checkName));
        }
    }
}
