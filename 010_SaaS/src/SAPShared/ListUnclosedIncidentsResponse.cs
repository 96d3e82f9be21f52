using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ListUnclosedIncidentsResponse
    {
        public IctError[] Errors { get; set; }

        public IctIncident[] Incidents { get; set; }
    }
}
