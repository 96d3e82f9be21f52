using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class BusinessObjectRequiredRule
    {
        public string FieldName { get; set; }
        public List<string> FieldRef { get; set; }
    }
}
