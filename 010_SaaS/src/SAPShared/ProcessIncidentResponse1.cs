using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ProcessIncidentResponse1
    {
        public ProcessIncidentResponse ProcessIncidentResponse { get; set; }
    }
}
