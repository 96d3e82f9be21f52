using System;

namespace SaaS.WebUI.RestAPI.Model
{
    public class FormDetail
    {
        public string Name { get; set; }
        public string BusinessObject { get; set; }
        public DateTime LastModified { get; set; }
    }
}
