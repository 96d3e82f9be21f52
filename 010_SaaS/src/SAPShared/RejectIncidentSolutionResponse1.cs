/*
 * Wrapper whose single property holds the RejectIncidentSolution response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class RejectIncidentSolutionResponse1
    {
        public RejectIncidentSolutionResponse RejectIncidentSolutionResponse { get; set; }
    }
}
