/*
 * Serializable, settable implementation of IObjectMatching. It adds an id, trigger and keyword
 * field names, KB and universal-search flags, and a last-modified time to the interface members.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class ObjectMatching : IObjectMatching
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string TableRef { get; set; }

        public string TriggerFieldName { get; set; }

        public string KeywordsFromFieldName { get; set; }

        public int MatchesPerSearchArea { get; set; }

        public bool IsKB { get; set; }

        public bool IsUniversalSearch { get; set; }

        /// <summary>
        /// Starts as an empty list so sources can be added without a null check, although the
        /// setter can still assign null.
        /// </summary>
        public List<SearchSource> SearchSources { get; set; } = new List<SearchSource>();

        public DateTime LastModified { get; set; }
    }
}
