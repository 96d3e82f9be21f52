/*
 * Wrapper whose single property holds the ReplicateIncident response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class ReplicateIncidentResponse1
    {
        public ReplicateIncidentResponse ReplicateIncidentResponse { get; set; }
    }
}
