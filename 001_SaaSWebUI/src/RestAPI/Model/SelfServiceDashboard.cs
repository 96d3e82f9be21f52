namespace SaaS.WebUI.RestAPI.Model
{
    public class SelfServiceDashboard
    {
        public string RecId { get; set; }
        public string Name { get; set; }
        public string UserType { get; set; }
        public string Version { get; set; }
        public string Configuration { get; set; }
    }
}
