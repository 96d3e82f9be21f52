/*
 * Name, description and id of a report template. The parameterless constructor leaves all three
 * null.
 */
namespace SaaS.WebUI.Report
{
    public class ReportTemplateItem
    {
        public ReportTemplateItem()
        {
        }

        public ReportTemplateItem(string name, string description, string id)
        {
            Name = name;
            Description = description;
            Id = id;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Id { get; set; }
    }
}
