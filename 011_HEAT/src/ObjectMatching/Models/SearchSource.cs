/*
 * Serializable search source: a name, a display name, its configuration, its filters and its child
 * sources.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class SearchSource
    {
        public string SourceName { get; set; }

        public string DisplayName { get; set; }

        public SourceConfig SourceConfig { get; set; }

        public List<ObjectMatchingFilter> FilterConfig { get; set; } = new List<ObjectMatchingFilter>();

        /// <summary>
        /// Child sources have the same type, so sources nest into a tree; both lists start empty.
        /// </summary>
        public List<SearchSource> ChildObjectsSources { get; set; } = new List<SearchSource>();
    }
}
