/*
 * Request carrying only the IctId for the AcceptIncidentProcessing operation.
 */
using System;

namespace SaaS.SAPShared
{
    public class AcceptIncidentProcessingRequest
    {
        public string IctId { get; set; }
    }
}
