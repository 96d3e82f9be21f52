/*
 * Response for ListUnclosedIncidents, holding returned errors and the unclosed incidents.
 */
using System;

namespace SaaS.SAPShared
{
    public class ListUnclosedIncidentsResponse
    {
        public IctError[] Errors { get; set; }

        public IctIncident[] Incidents { get; set; }
    }
}
