using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RequestGuidResponse1
    {
        public RequestGuidResponse RequestGuidResponse { get; set; }
    }
}
