/*
 * Response for RejectIncidentSolution, holding returned errors and person id mappings.
 */
using System;

namespace SaaS.SAPShared
{
    public class RejectIncidentSolutionResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
