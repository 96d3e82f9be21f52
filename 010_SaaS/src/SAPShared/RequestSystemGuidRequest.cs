/*
 * Request carrying only the IctId for the RequestSystemGuid operation.
 */
using System;

namespace SaaS.SAPShared
{
    public class RequestSystemGuidRequest
    {
        public string IctId { get; set; }
    }
}
