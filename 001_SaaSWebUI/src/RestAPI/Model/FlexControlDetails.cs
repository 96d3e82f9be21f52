using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class FlexControlDetails
    {
        public bool allowDelete { get; set; }
        public bool allowEdit { get; set; }
        public bool allowLink { get; set; }
        public bool allowUnlink { get; set; }
        public bool allowNew { get; set; }
        public string relatedBusinessObject { get; set; }
        public string relationshipName { get; set; }
        public List<FlexTemplates> templates { get; set; }
    }
}
