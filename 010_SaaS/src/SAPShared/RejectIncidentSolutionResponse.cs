using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class RejectIncidentSolutionResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
