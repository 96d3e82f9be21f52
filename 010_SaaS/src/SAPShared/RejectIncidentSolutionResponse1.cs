using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RejectIncidentSolutionResponse1
    {
        public RejectIncidentSolutionResponse RejectIncidentSolutionResponse { get; set; }
    }
}
