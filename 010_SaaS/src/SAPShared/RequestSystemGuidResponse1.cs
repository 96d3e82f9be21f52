/*
 * Wrapper whose single property holds the RequestSystemGuid response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class RequestSystemGuidResponse1
    {
        public RequestSystemGuidResponse RequestSystemGuidResponse { get; set; }
    }
}
