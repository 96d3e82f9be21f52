/*
 * Serializable search result that holds typed articles and a 64-bit total count; the article list
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.KnowledgeBase.Models
{
    [Serializable]
    public class KnowledgeSearchResults
    {
        public List<KnowledgeArticle> Articles { get; set; } = new List<KnowledgeArticle>();

        public long TotalCount { get; set; }
    }
}
