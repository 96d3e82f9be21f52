/*
 * Wrapper whose single property holds the RequestGuid response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class RequestGuidResponse1
    {
        public RequestGuidResponse RequestGuidResponse { get; set; }
    }
}
