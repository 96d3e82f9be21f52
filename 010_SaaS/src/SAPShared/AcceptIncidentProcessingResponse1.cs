using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class AcceptIncidentProcessingResponse1
    {
        public AcceptIncidentProcessingResponse AcceptIncidentProcessingResponse { get; set; }
    }
}
