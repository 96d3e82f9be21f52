using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class AcceptIncidentProcessingRequest
    {
        public string IctId { get; set; }
    }
}
