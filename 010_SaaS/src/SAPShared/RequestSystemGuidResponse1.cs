using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RequestSystemGuidResponse1
    {
        public RequestSystemGuidResponse RequestSystemGuidResponse { get; set; }
    }
}
