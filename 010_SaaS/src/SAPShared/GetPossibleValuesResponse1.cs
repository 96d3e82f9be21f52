/*
 * Wrapper whose single property holds the GetPossibleValues response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class GetPossibleValuesResponse1
    {
        public GetPossibleValuesResponse GetPossibleValuesResponse { get; set; }
    }
}
