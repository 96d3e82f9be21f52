using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class CloseIncidentResponse1
    {
        public CloseIncidentResponse CloseIncidentResponse { get; set; }
    }
}
