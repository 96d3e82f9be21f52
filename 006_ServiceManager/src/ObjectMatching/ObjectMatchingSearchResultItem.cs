namespace ServiceManager.ObjectMatching
{
    public class ObjectMatchingSearchResultItem
    {
        public string recId { get; set; }

        public string objectType { get; set; }

        public string title { get; set; }

        public string preview { get; set; }

        public double score { get; set; }
    }
}
