/*
 * Search result holding the found items, which start as an empty list, plus a total count and the
 * removed stop-words text.
 */
using System.Collections.Generic;

namespace ServiceManager.ObjectMatching
{
    public class ObjectMatchingResult
    {
        public List<ObjectMatchingSearchResultItem> items { get; set; } = new List<ObjectMatchingSearchResultItem>();

        public int totalCount { get; set; }

        public string stopWordsRemoved { get; set; }
    }
}
