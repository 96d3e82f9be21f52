/*
 * Plain holder for a knowledge article's title, description, keywords and article number.
 */
namespace SaaS.WebUI.Models
{
    public class KnowledgeBase
    {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Keywords { get; set; }
            public string ArticleNumber { get; set; }
    }
}
