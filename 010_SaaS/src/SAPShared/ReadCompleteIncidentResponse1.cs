/*
 * Wrapper whose single property holds the ReadCompleteIncident response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class ReadCompleteIncidentResponse1
    {
        public ReadCompleteIncidentResponse ReadCompleteIncidentResponse { get; set; }
    }
}
