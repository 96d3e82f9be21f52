/*
 * Summarizes a validation list: its name, display name and RecId, its display, value and sort
 * field references, and its table and object display name.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidationBriefList
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string RecId { get; set; }
        public string DisplayFieldRef { get; set; }
        public string ValueFieldRef { get; set; }
        public string SortFieldRef { get; set; }
        public string ObjectDisplayName { get; set; }
        public string TableRef { get; set; }
    }
}
