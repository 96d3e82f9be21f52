using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RequestGuidResponse
    {
        public string Guid { get; set; }
    }
}
