/*
 * Incident header; Validate requires its IncidentGuid to be non-empty.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctIncidentHead
    {
        public string IncidentGuid { get; set; }

        public string ShortDescription { get; set; }

        public string Priority { get; set; }
    }
}
