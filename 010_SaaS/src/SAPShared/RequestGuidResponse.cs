/*
 * Response for RequestGuid, holding the returned guid as a string.
 */
using System;

namespace SaaS.SAPShared
{
    public class RequestGuidResponse
    {
        public string Guid { get; set; }
    }
}
