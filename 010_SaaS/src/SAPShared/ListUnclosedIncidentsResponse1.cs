/*
 * Wrapper whose single property holds the ListUnclosedIncidents response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class ListUnclosedIncidentsResponse1
    {
        public ListUnclosedIncidentsResponse ListUnclosedIncidentsResponse { get; set; }
    }
}
