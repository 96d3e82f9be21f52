/*
 * Request for knowledge base and FAQ lookups. It names the source record and table, the title and
 * preview fields, the search text, the paging values and the counts of FAQ and knowledge base
 * items.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class BotKBAndFAQRequest
    {
        public string ObjectRecId { get; set; }

        public string ObjectType { get; set; }

        public string TableRef { get; set; }

        public string TitleField { get; set; }

        public string PreviewField { get; set; }

        public string SearchText { get; set; }

        public int PageSize { get; set; }

        public int PageNumber { get; set; }

        public int NoOfFAQ { get; set; }

        public int NoOfKnowledgeBase { get; set; }

        public string ObjectMatching { get; set; }
    }
}
