/*
 * Serializable knowledge article with its record id, title, content, table reference and an
 * optional last-modified time.
 */
using System;

namespace HEAT.KnowledgeBase.Models
{
    [Serializable]
    public class KnowledgeArticle
    {
        public string RecId { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public string TableRef { get; set; }

        public DateTime? LastModified { get; set; }
    }
}
