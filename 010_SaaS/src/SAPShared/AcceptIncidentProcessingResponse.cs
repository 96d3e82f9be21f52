/*
 * Response for AcceptIncidentProcessing, holding returned errors and person id mappings.
 */
using System;

namespace SaaS.SAPShared
{
    public class AcceptIncidentProcessingResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
