using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ReadCompleteIncidentRequest
    {
        public string IctId { get; set; }
    }
}
