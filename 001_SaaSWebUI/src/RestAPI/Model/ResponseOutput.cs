using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class ResponseOutput
    {
        public List<BusinessObjectDetail> value { get; set; }
    }
}
