/*
 * Request carrying only the IctId for the GetPossibleValues operation.
 */
using System;

namespace SaaS.SAPShared
{
    public class GetPossibleValuesRequest
    {
        public string IctId { get; set; }
    }
}
