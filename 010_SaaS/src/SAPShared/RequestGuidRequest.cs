/*
 * Request carrying only the IctId for the RequestGuid operation.
 */
using System;

namespace SaaS.SAPShared
{
    public class RequestGuidRequest
    {
        public string IctId { get; set; }
    }
}
