namespace SaaS.WebUI.RestAPI.Model
{
    public class FlexTemplates
    {
        public string boName { get; set; }
        public string ViewFormName { get; set; }
        public string EditFormName { get; set; }
    }
}
