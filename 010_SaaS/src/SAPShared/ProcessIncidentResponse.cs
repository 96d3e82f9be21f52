/*
 * Response for ProcessIncident, holding errors, person id mappings and PrdIctId.
 */
using System;

namespace SaaS.SAPShared
{
    public class ProcessIncidentResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }

        public string PrdIctId { get; set; }
    }
}
