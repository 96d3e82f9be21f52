namespace ServiceManager.ObjectMatching
{
    public class ObjectMatchingSearchResultItem
    {
        public string recId { get; set; }

        public string objectType { get; set; }

        public string title { get; set; }

        public string preview { get; set; }

        public double score { get; set; }

        // the names by which the bot's knowledge answer (ConfigController.GetBotKnowledgeBaseAndFAQ) reads a found item
        public string Id => recId;

        public string TableRef => objectType;

        public string Title => title;

        public string Preview => preview;
    }
}
