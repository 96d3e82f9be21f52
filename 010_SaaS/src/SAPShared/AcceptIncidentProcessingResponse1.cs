/*
 * Wrapper whose single property holds the AcceptIncidentProcessing response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class AcceptIncidentProcessingResponse1
    {
        public AcceptIncidentProcessingResponse AcceptIncidentProcessingResponse { get; set; }
    }
}
