/*
 * Response for RequestSystemGuid, holding errors and the system guid string.
 */
using System;

namespace SaaS.SAPShared
{
    public class RequestSystemGuidResponse
    {
        public IctError[] Errors { get; set; }

        public string SystemGuid { get; set; }
    }
}
