/*
 * Request carrying only the IctId for the ListUnclosedIncidents operation.
 */
using System;

namespace SaaS.SAPShared
{
    public class ListUnclosedIncidentsRequest
    {
        public string IctId { get; set; }
    }
}
