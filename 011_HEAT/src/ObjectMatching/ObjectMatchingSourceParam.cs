/*
 * Serializable per-source search request: which source to search, which page to return, and the
 * names of the filters to apply, which start as an empty list.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ObjectMatching
{
    [Serializable]
    public class ObjectMatchingSourceParam
    {
        public string SourceName { get; set; }

        public int Page { get; set; }

        public List<string> FilterName { get; set; } = new List<string>();
    }
}
