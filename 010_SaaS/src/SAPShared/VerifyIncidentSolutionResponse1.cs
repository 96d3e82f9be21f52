/*
 * Wraps one VerifyIncidentSolutionResponse in a property of the same name.
 */
using System;

namespace SaaS.SAPShared
{
    public class VerifyIncidentSolutionResponse1
    {
        public VerifyIncidentSolutionResponse VerifyIncidentSolutionResponse { get; set; }
    }
}
