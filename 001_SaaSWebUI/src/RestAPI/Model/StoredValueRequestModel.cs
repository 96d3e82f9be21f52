/*
 * Carries a stored value's RecId, name, value, type and description, with nullable flags that a
 * request may leave unset.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class StoredValueRequestModel
    {
        public string RecId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public bool? UserSpecific { get; set; }
        public bool? SessionPersistent { get; set; }
    }
}
