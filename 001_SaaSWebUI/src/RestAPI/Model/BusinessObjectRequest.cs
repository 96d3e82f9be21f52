using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class BusinessObjectRequest
    {
        public List<string> RequestContent { get; set; }
        public string RequestEndpoint { get; set; }
        public string RequestAuthHeader { get; set; }
        public string CallerSource { get; set; }
    }
}
