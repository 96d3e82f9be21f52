/*
 * Request carrying only the IctId for the ReadCompleteIncident operation.
 */
using System;

namespace SaaS.SAPShared
{
    public class ReadCompleteIncidentRequest
    {
        public string IctId { get; set; }
    }
}
