namespace SaaS.WebUI.RestAPI.Model
{
    public class SearchRequestModel
    {
        public string Text { get; set; }
        public string ObjectType { get; set; }
        public int Skip { get; set; }
        public int Top { get; set; }
    }
}
