using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ReadCompleteIncidentResponse
    {
        public IctError[] Errors { get; set; }
    }
}
