using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ListUnclosedIncidentsResponse1
    {
        public ListUnclosedIncidentsResponse ListUnclosedIncidentsResponse { get; set; }
    }
}
