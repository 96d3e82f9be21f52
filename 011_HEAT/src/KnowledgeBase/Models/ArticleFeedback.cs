/*
 * Serializable record of one user's feedback on an article: optional numeric rating, a usefulness
 * flag and free-text comments.
 */
using System;

namespace HEAT.KnowledgeBase.Models
{
    [Serializable]
    public class ArticleFeedback
    {
        public string RecId { get; set; }

        public string ArticleId { get; set; }

        public string UserId { get; set; }

        public int? Rating { get; set; }

        public bool IsArticleUseful { get; set; }

        public string Comments { get; set; }
    }
}
