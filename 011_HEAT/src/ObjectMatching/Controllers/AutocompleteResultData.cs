/*
 * Autocomplete response shape: the search text and key reference it answers, result rows as field
 * dictionaries, typed display field metadata and a total row count.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ObjectMatching.Controllers
{
    public class AutocompleteResultData
    {
        public string searchText { get; set; }

        public string keyRef { get; set; }

        public List<Dictionary<string, object>> data { get; set; } = new List<Dictionary<string, object>>();

        public List<TypedDisplayField> metaData { get; set; } = new List<TypedDisplayField>();

        public int totalRows { get; set; }
    }
}
