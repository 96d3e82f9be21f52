/*
 * One knowledge base or FAQ result: its id, table, form, title, preview and article type, plus
 * question, answer, details and resolution text.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class BotKBAndFAQResponse
    {
        public string Id { get; set; }

        public string TableRef { get; set; }

        public string Title { get; set; }

        public string Preview { get; set; }

        public string ArticleType { get; set; }

        public string FormName { get; set; }

        public string Question { get; set; }

        public string Answer { get; set; }

        public string Details { get; set; }

        public string Resolution { get; set; }
    }
}
