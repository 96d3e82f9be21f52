/*
 * Describes a field by name and field references, with a list of value-label pairs and a SameAs
 * reference.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidatedField
    {
        public string FieldName { get; set; }
        public List<string> FieldRef { get; set; }
        public List<ValidatedValues> values { get; set; }
        public string SameAs { get; set; }
    }
}
