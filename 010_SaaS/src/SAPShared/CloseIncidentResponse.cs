/*
 * Response for CloseIncident, holding returned errors and person id mappings.
 */
using System;

namespace SaaS.SAPShared
{
    public class CloseIncidentResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
