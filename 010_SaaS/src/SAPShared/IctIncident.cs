/*
 * Incident summary with guid, IctId and short description, as listed by ListUnclosedIncidents.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctIncident
    {
        public string IncidentGuid { get; set; }

        public string IctId { get; set; }

        public string ShortDescription { get; set; }
    }
}
