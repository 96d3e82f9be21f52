using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class ListUnclosedIncidentsRequest
    {
        public string IctId { get; set; }
    }
}
