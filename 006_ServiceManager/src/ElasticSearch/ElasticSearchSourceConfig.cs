/*
 * Names the title field and the preview field for one table used as a search source.
 */
namespace ServiceManager.ElasticSearch
{
    public class ElasticSearchSourceConfig
    {
        public string TableRef { get; set; }

        public string TitleField { get; set; }

        public string PreviewField { get; set; }
    }
}
