/*
 * Wrapper whose single property holds the ProcessIncident response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class ProcessIncidentResponse1
    {
        public ProcessIncidentResponse ProcessIncidentResponse { get; set; }
    }
}
