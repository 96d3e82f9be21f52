using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ReadCompleteIncidentResponse1
    {
        public ReadCompleteIncidentResponse ReadCompleteIncidentResponse { get; set; }
    }
}
