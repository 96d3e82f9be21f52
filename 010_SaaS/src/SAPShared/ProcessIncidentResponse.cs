using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ProcessIncidentResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }

        public string PrdIctId { get; set; }
    }
}
