using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class VerifyIncidentSolutionResponse1
    {
        public VerifyIncidentSolutionResponse VerifyIncidentSolutionResponse { get; set; }
    }
}
