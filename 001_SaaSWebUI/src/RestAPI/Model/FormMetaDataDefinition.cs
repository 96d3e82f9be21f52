using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class FormMetaDataDefinition
    {
        public List<BusinessObjectRequiredRule> BusinessObjectRequiredRules { get; set; }
        public FormMetaData FormMeta { get; set; }
        public List<ValidatedField> ValidatedFields { get; set; }
        public Dictionary<string, object> defaultValues { get; set; }
    }
}
