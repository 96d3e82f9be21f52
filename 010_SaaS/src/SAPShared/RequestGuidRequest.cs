using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RequestGuidRequest
    {
        public string IctId { get; set; }
    }
}
