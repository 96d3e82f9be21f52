/*
 * Describes a validation list: its name, display name and RecId, the validated field and its id
 * field, the display, value and sort field references, and its table.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidationListModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string RecId { get; set; }
        public string ValidatedFieldRef { get; set; }
        public string ValidatedIdFieldRef { get; set; }
        public string DisplayFieldRef { get; set; }
        public string ValueFieldRef { get; set; }
        public string SortFieldRef { get; set; }
        public string TableRef { get; set; }
    }
}
