/*
 * Carries two arrays from a response: errors and person maps.
 */
using System;

namespace SaaS.SAPShared
{
    public class VerifyIncidentSolutionResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
