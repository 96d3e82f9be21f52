using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RequestSystemGuidRequest
    {
        public string IctId { get; set; }
    }
}
