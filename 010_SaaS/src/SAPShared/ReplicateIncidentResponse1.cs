using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ReplicateIncidentResponse1
    {
        public ReplicateIncidentResponse ReplicateIncidentResponse { get; set; }
    }
}
