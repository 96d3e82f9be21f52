/*
 * Wrapper whose single property holds the CloseIncident response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class CloseIncidentResponse1
    {
        public CloseIncidentResponse CloseIncidentResponse { get; set; }
    }
}
