namespace SaaS.WebUI.Report
{
    public class QAReport
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}
