/*
 * Serializable search result that holds rows as field-name-to-value dictionaries, plus a total
 * count; the list starts empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.KnowledgeBase.Models
{
    [Serializable]
    public class KnowledgeSearchResult
    {
        public List<Dictionary<string, object>> items { get; set; } = new List<Dictionary<string, object>>();

        public int totalCount { get; set; }
    }
}
